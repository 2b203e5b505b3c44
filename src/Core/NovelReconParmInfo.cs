/*
 * Plain data with no logic: one class per section of a reconstruction's settings, held together by
 * NovelReconParmInfo. ReconType supplies the values that ReconConfigInfo.SReconType takes.
 */
namespace NovelReconManagerBus.Core
{
    /// <summary>
    /// The reconstruction types an MPHRecon.ini names as ReconType.
    /// </summary>
    public enum ReconType
    {
        /// <summary>
        /// STATIC is the enum's first value, 0, so a ReconConfigInfo whose SReconType is never set
        /// reads as STATIC.
        /// </summary>
        STATIC,
        STATIC_AC,
        STATIC_FAST,
        Tomo,
        DYNAMIC,
        DYNAMIC_AC,
        GATED,
        GATED_AC
    }

    /// <summary>
    /// The parameters of one reconstruction, section by section as MPHRecon.ini holds them.
    /// </summary>
    public class NovelReconParmInfo
    {
        /// <summary>
        /// All five sections are classes, so each of these fields holds null in a new
        /// NovelReconParmInfo until a section object is assigned.
        /// </summary>
        public ReconConfigInfo ConfigInfo;
        public ReconPatientInfo PatientInfo;
        public ReconScatterInfo ScaInfo;
        public ReconAttenuationInfo AtteInfo;
        public ReconAcqInfo AcqInfo;
    }

    /// <summary>
    /// Fields left unset keep C# defaults: 0 for the counts, sizes and frequencies, false for
    /// BIsFilter, null for SOutputFolder.
    /// </summary>
    public class ReconConfigInfo
    {
        public ReconType SReconType;
        public int NNumberOfIteration;
        public int NNumberOfSubset;
        public bool BIsFilter;
        public int NFilterOrder;
        public float FFilterCutOffFrequency;
        public int NOMPNUMTHREADS;
        public string SOutputFolder;
        public int SOutputOffset;
    }

    public class ReconPatientInfo
    {
        public string SHeartPosition;
        public string SPosture;
        public string SOrientation;
        public string SGender;
        public int NAge;
        public float Weight;
        public float Height;
    }

    public class ReconScatterInfo
    {
        public bool BIsScatter;
        public string SScatterFilename;
    }

    public class ReconAttenuationInfo
    {
        public string SmuMapFilename;
        public int NmuMapFileOffset;
        public int NmuMapSizeX;
        public int NmuMapSizeY;
        public int NmuMapSizeZ;
        public float FmuMapVoxelSizeX;
        public float FmuMapVoxelSizeY;
        public float FmuMapVoxelSizeZ;
        public float FmuMapOffsetX;
        public float FmuMapOffsetY;
        public float FmuMapOffsetZ;
    }

    public class ReconAcqInfo
    {
        public int NView;
        public int NAcqTimeMS;
        public int NTimeSlices;
        public int NTimeSliceNum;
        public int NImagesizeX;
        public int NImagesizeZ;
        public double DPixelSizeX;
        public double DPixelSizeZ;
        public int NInputPrjOffset;
        public string SProjectionFileName;
    }
}
