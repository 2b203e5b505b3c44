// Stand-in for the platform configuration library (NovelMedicalPlatformConfigNS): the platform
// config file, the MPH config folder and the NM-to-CT registration calibration, all shipped in
// Config beside the bin folder.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace NovelMedicalPlatformConfigNS
{
    public class NovelMedicalPlatformConfig
    {
        private static readonly NovelMedicalPlatformConfig instance = new NovelMedicalPlatformConfig();
        private XmlDocument document = null;

        public static NovelMedicalPlatformConfig Instance()
        {
            return instance;
        }

        public void LoadConfig(string path)
        {
            XmlDocument doc = new XmlDocument();
            using (FileStream stream = File.OpenRead(path))
            {
                doc.Load(stream);
            }
            document = doc;
        }

        /// <summary>The text of the element that path (names from the root, split by '\') names; null when absent.</summary>
        public string GetConfigValue(string path)
        {
            XmlNode node = Find(path);
            return node == null ? null : node.InnerText;
        }

        public string GetAttributeValue(string path, string attribute)
        {
            XmlElement node = Find(path) as XmlElement;
            return node == null || !node.HasAttribute(attribute) ? null : node.GetAttribute(attribute);
        }

        private XmlNode Find(string path)
        {
            return document == null ? null : document.SelectSingleNode("/" + path.Replace('\\', '/'));
        }
    }

    public class NovelMPHStandardizationHelper
    {
        public string GetMPHConfigPath()
        {
            return ConfigPath("Algorithm", "Templates", "Recon", "MPHConfig");
        }

        internal static string ConfigPath(params string[] names)
        {
            return Path.GetFullPath(Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "..", "Config" }.Concat(names).ToArray()));
        }
    }

    public class Novel_REG_CalibrationHelper
    {
        public class REGMatrixParam
        {
            public float X1, Y1, Z1, TX, X2, Y2, Z2, TY, X3, Y3, Z3, TZ, Default1, Default2, Default3, Default4;
        }

        /// <summary>
        /// The NM-to-CT matrix of Config/Calibration/REG_Calibration.xml for the image type,
        /// detector model and collimator; null when no entry matches.
        /// </summary>
        public REGMatrixParam Get_REGMatrixParam(int imageType, string detectorModel, string collMode)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(NovelMPHStandardizationHelper.ConfigPath("Calibration", "REG_Calibration.xml"));
            foreach (XmlElement entry in doc.DocumentElement.SelectNodes("Matrix"))
            {
                if (entry.GetAttribute("ImageType") == imageType.ToString() && entry.GetAttribute("DetectorModel") == detectorModel
                    && entry.GetAttribute("CollMode") == collMode)
                {
                    float[] v = entry.GetAttribute("Value").Split(',').Select(s => float.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    return new REGMatrixParam
                    {
                        X1 = v[0], Y1 = v[1], Z1 = v[2], TX = v[3],
                        X2 = v[4], Y2 = v[5], Z2 = v[6], TY = v[7],
                        X3 = v[8], Y3 = v[9], Z3 = v[10], TZ = v[11],
                        Default1 = v[12], Default2 = v[13], Default3 = v[14], Default4 = v[15]
                    };
                }
            }
            return null;
        }
    }
}
