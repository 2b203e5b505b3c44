/* Stand-in for the native fast-reconstruction engine (NovelReconInterfaced). It reconstructs
 * nothing: ReconCalculate reads MPHRecon.ini in the working folder, writes the projection file's
 * floats unchanged as recon.dat in the output folder, and reports progress and state 9 (done)
 * through the registered callback. Functions .NET sees as bool return int. */
#include <stdio.h>
#include <string.h>

typedef void (*ReconCallback)(int iProcess, int iReconState);
static ReconCallback callback = 0;

static void report(int process, int state)
{
    if (callback) callback(process, state);
}

int ReconProcessCallback(ReconCallback call) { callback = call; return 1; }
int InitReconInterface(void) { return 1; }
int UnInitializeReconInterface(void) { return 1; }
int ReconPause(void) { report(0, 5); return 1; }
int ReconContinue(void) { report(0, 6); return 1; }
int ReconStop(void) { report(0, 7); return 1; }

/* The value of "key = value" in the ini, with backslashes turned into separators. */
static int read_key(const char *ini, const char *key, char *value, size_t size)
{
    char line[4096];
    size_t len = strlen(key);
    int found = 0;
    FILE *f = fopen(ini, "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *p = line;
        if (strncmp(p, "\xEF\xBB\xBF", 3) == 0) p += 3;
        if (strncmp(p, key, len) != 0) continue;
        p += len;
        while (*p == ' ' || *p == '\t') p++;
        if (*p++ != '=') continue;
        while (*p == ' ' || *p == '\t') p++;
        p[strcspn(p, "\r\n")] = 0;
        snprintf(value, size, "%s", p);
        for (char *c = value; *c; c++) if (*c == '\\') *c = '/';
        found = 1;
    }
    fclose(f);
    return found;
}

int ReconCalculate(void)
{
    char projection[4096], folder[4096], output[4200], buffer[65536];
    size_t n;
    FILE *in, *out;
    if (!read_key("MPHRecon.ini", "ProjectionFileName", projection, sizeof projection)
        || !read_key("MPHRecon.ini", "outputFolder", folder, sizeof folder)) return 0;
    snprintf(output, sizeof output, "%s/recon.dat", folder);
    in = fopen(projection, "rb");
    if (!in) return 0;
    out = fopen(output, "wb");
    if (!out) { fclose(in); return 0; }
    report(0, 1);
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0) fwrite(buffer, 1, n, out);
    fclose(in);
    fclose(out);
    report(100, 2);
    report(100, 9);
    return 1;
}
