/* Stand-in for the native MPH positioning engine (NovelPositionInterfaced). It computes no
 * position: PositionCalculateByParam takes its first twelve inputs as the outputs, and
 * PositionCalculate takes the comma-separated values of the RealTimePostionAxisValueIn line of
 * MPHAcqAutoPostionParFile-NM.ini (or -CT.ini) in the working folder, missing ones 0.
 * Functions .NET sees as bool return int; a bool argument arrives as int. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OUTPUTS 12
static float outputs[OUTPUTS];

int InitPositionInterface(void) { return 1; }
int UnInitializePositionInterface(void) { return 1; }
int PositionPause(void) { return 1; }
int PositionStop(void) { return 1; }
int PositionContinue(void) { return 1; }

int PositionCalculateByParam(float r, float x1, float y1, float a1, float x2, float y2, float a2,
                             float z1, float h, float heartX, float heartY, float heartZ,
                             float voiX, float voiY, float voiZ, float sizeX, float sizeY, float sizeZ)
{
    float in[OUTPUTS] = { r, x1, y1, a1, x2, y2, a2, z1, h, heartX, heartY, heartZ };
    memcpy(outputs, in, sizeof outputs);
    return 1;
}

int PositionCalculate(int isNM)
{
    const char *key = "RealTimePostionAxisValueIn";
    char line[4096];
    int found = 0;
    FILE *f = fopen(isNM ? "MPHAcqAutoPostionParFile-NM.ini" : "MPHAcqAutoPostionParFile-CT.ini", "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *p = line, *end;
        if (strncmp(p, "\xEF\xBB\xBF", 3) == 0) p += 3;
        if (strncmp(p, key, strlen(key)) != 0 || !(p = strchr(p, '='))) continue;
        p++;
        for (int i = 0; i < OUTPUTS; i++) {
            outputs[i] = strtof(p, &end);
            p = (end != p && *end == ',') ? end + 1 : end;
        }
        found = 1;
    }
    fclose(f);
    return found;
}

int GetPositionOutput(float *r, float *x1, float *y1, float *a1, float *x2, float *y2, float *a2,
                      float *z1, float *h, float *heartX, float *heartY, float *heartZ)
{
    float *out[OUTPUTS] = { r, x1, y1, a1, x2, y2, a2, z1, h, heartX, heartY, heartZ };
    for (int i = 0; i < OUTPUTS; i++) *out[i] = outputs[i];
    return 1;
}
