// Stand-ins for the platform's data definitions used by the recon server: scan location and
// MPH positioning data (NovelSPECTAcqDefine), the scan modes (NovelAcquireServerDefine), the
// MPH location parameters (MPHReconModule) and the XML deserializer (NovelBase.NovelUtilityHelper).
using System;
using System.IO;
using System.Xml.Serialization;

namespace NovelSPECTAcqDefine
{
    public class NovelScanLocationParam
    {
        public enum NovelPatientPositionType
        {
            NovelSupine,
            NovelProne
        }

        public enum NovelPatientOrientationType
        {
            NoveHFS,
            NoveFFS
        }
    }
}

namespace NovelSPECTAcqDefine.NovelMPHDataDefine
{
    public class MPHPositionParamDefine
    {
        public string NCmdUID;
        public NovelScanLocationParam.NovelPatientPositionType ePatientPosType;
        public NovelScanLocationParam.NovelPatientOrientationType ePatientOrienType;
        public bool bIsRightHeart;
        public string ReconImageFilePath;
        public string ReconImagDataOffSet;
        public int iVovelNumX;
        public int iVovelNumY;
        public int iVovelNumZ;
        public float fVovelSizeX;
        public float fVovelSizeY;
        public float fVovelSizeZ;
        public string NM2CTRegistrationMatrix;
        public string RealTimePostionAxisValueIn;
        public string CT_VOICenter;
        public string CT_VOISize;
        /// <summary>The folder of the reconstruction whose recon.dat the NM positioning uses.</summary>
        public string strReconResFolderPath;
        /// <summary>The file name the copy of recon.dat takes.</summary>
        public string RECON_RESULT_DATA;
    }

    public class StaticImage
    {
        public string strStaticImageName;
        public int nDetector_Num;
        public int nStartPointX_mm;
        public int nStartPointZ_mm;
        public int nRectSide_mm;
    }

    public class FramePostInfo
    {
        public int nDet;
        public double dX0;
        public double dY0;
        public double dDimX;
        public double dDimY;
        public double dSizeX;
        public double dSizeY;
    }
}

namespace NovelAcquireServerDefine
{
    public enum ScanMode
    {
        PlanarDyna = 1
    }
}

namespace MPHReconModule
{
    [Serializable]
    public class MPHLocationParam
    {
    }
}

namespace NovelBase.NovelUtilityHelper
{
    public class xml_serializer_manager
    {
        /// <summary>The object of type that the XML file holds; null on any failure.</summary>
        public object deserialize_from_xml(string path, Type type)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return new XmlSerializer(type).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
