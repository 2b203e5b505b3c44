// Stand-in for the platform's DICOM libraries (Dicom, NovelImageObjectNS, NovelDicomHelper,
// Utils2020): one small reader of DICOM files in explicit VR little endian with uncompressed
// pixel data, and the study tree, helpers and tags the recon server uses on top of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dicom;

namespace Dicom
{
    public class DicomTag
    {
        /// <summary>
        /// Only RescaleIntercept and RescaleSlope are defined in this stub, unlike fo-dicom, whose
        /// DicomTag has a static field for each tag of the DICOM dictionary.
        /// </summary>
        public static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052);
        public static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053);

        public DicomTag(ushort group, ushort element)
        {
            Key = ((uint)group << 16) | element;
        }

        /// <summary>
        /// This stub exposes no Group or Element property and overrides neither Equals nor ==. Two
        /// DicomTag objects with the same group and element are therefore unequal here, unlike
        /// fo-dicom, which compares tags by group and element.
        /// </summary>
        internal uint Key { get; private set; }
    }

    /// <summary>The elements of one data set: values by tag, and the items of its sequences.</summary>
    internal class DicomDataSet
    {
        private const uint PixelData = 0x7FE00010;
        private static readonly string[] LongLengthVRs = { "OB", "OD", "OF", "OL", "OW", "SQ", "UC", "UN", "UR", "UT" };

        private readonly Dictionary<uint, byte[]> values = new Dictionary<uint, byte[]>();
        private readonly Dictionary<uint, List<DicomDataSet>> sequences = new Dictionary<uint, List<DicomDataSet>>();

        /// <summary>Reads a DICOM file; null when it is not one (no DICM mark after the preamble).</summary>
        internal static DicomDataSet Open(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < 132)
                {
                    return null;
                }
                reader.BaseStream.Position = 128;
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                {
                    return null;
                }
                return Read(reader, reader.BaseStream.Length);
            }
        }

        private static DicomDataSet Read(BinaryReader reader, long end)
        {
            DicomDataSet dataSet = new DicomDataSet();
            while (reader.BaseStream.Position < Math.Min(end, reader.BaseStream.Length))
            {
                uint tag = ReadTag(reader);
                if (tag == 0xFFFEE00D)
                {
                    reader.ReadUInt32();
                    break;
                }
                string vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                uint length;
                if (LongLengthVRs.Contains(vr))
                {
                    reader.ReadUInt16();
                    length = reader.ReadUInt32();
                }
                else
                {
                    length = reader.ReadUInt16();
                }
                if (vr == "SQ")
                {
                    dataSet.sequences[tag] = ReadSequence(reader, length);
                }
                else
                {
                    dataSet.values[tag] = reader.ReadBytes((int)length);
                }
            }
            return dataSet;
        }

        private static List<DicomDataSet> ReadSequence(BinaryReader reader, uint length)
        {
            List<DicomDataSet> items = new List<DicomDataSet>();
            long end = length == 0xFFFFFFFF ? long.MaxValue : reader.BaseStream.Position + length;
            while (reader.BaseStream.Position < end)
            {
                uint tag = ReadTag(reader);
                uint itemLength = reader.ReadUInt32();
                if (tag == 0xFFFEE0DD)
                {
                    break;
                }
                items.Add(Read(reader, itemLength == 0xFFFFFFFF ? long.MaxValue : reader.BaseStream.Position + itemLength));
            }
            return items;
        }

        private static uint ReadTag(BinaryReader reader)
        {
            uint group = reader.ReadUInt16();
            return (group << 16) | reader.ReadUInt16();
        }

        internal byte[] GetBytes(uint tag)
        {
            byte[] value;
            return values.TryGetValue(tag, out value) ? value : null;
        }

        /// <summary>The text value, trimmed of padding; null when absent.</summary>
        internal string GetString(uint tag)
        {
            byte[] value = GetBytes(tag);
            return value == null ? null : Encoding.ASCII.GetString(value).Trim(' ', '\0');
        }

        /// <summary>The backslash-separated parts of a multi-valued text element; empty when absent.</summary>
        internal string[] GetStrings(uint tag)
        {
            string value = GetString(tag);
            return string.IsNullOrEmpty(value) ? new string[0] : value.Split('\\').Select(s => s.Trim()).ToArray();
        }

        internal ushort GetUShort(uint tag)
        {
            byte[] value = GetBytes(tag);
            return value == null ? (ushort)0 : BitConverter.ToUInt16(value, 0);
        }

        /// <summary>The pixel data as samples of T; null when the data set has none.</summary>
        internal T[] GetPixelData<T>() where T : struct
        {
            byte[] pixels = GetBytes(PixelData);
            if (pixels == null)
            {
                return null;
            }
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            T[] samples = new T[pixels.Length / size];
            Buffer.BlockCopy(pixels, 0, samples, 0, samples.Length * size);
            return samples;
        }

        internal List<DicomDataSet> GetSequence(uint tag)
        {
            List<DicomDataSet> items;
            return sequences.TryGetValue(tag, out items) ? items : new List<DicomDataSet>();
        }
    }
}

namespace NovelDicomHelper
{
    public class ImageDataInfo
    {
        public ushort[] arrData;
    }

    public static class DicomDataHelper
    {
        /// <summary>The 16-bit pixel data of every DICOM file of the list, in list order, in one array; other files are passed over.</summary>
        public static ImageDataInfo GetAllImageDataIn1(IList<string> fileNames)
        {
            List<ushort> data = new List<ushort>();
            foreach (string fileName in fileNames)
            {
                DicomDataSet dataSet = DicomDataSet.Open(fileName);
                ushort[] samples = dataSet == null ? null : dataSet.GetPixelData<ushort>();
                if (samples != null)
                {
                    data.AddRange(samples);
                }
            }
            return new ImageDataInfo { arrData = data.ToArray() };
        }
    }
}

namespace NovelImageObjectNS
{
    public abstract class NovelImageContainer
    {
        public NovelImageContainer ParentImageContainer { get; internal set; }
        public abstract int GetImageCount();
    }

    /// <summary>The opened DICOM files, grouped in studies and series by their instance UIDs.</summary>
    public class NovelStudyTree
    {
        private static readonly NovelStudyTree instance = new NovelStudyTree();
        private readonly List<NovelStudy> studies = new List<NovelStudy>();

        public static NovelStudyTree Instance()
        {
            return instance;
        }

        /// <summary>Opens a file into the tree; instances then holds the instance it gave (none for a file that is not DICOM).</summary>
        public void OpenDicomFile(string path, ref List<NovelInstance> instances)
        {
            instances = new List<NovelInstance>();
            DicomDataSet dataSet = DicomDataSet.Open(path);
            if (dataSet == null)
            {
                return;
            }
            lock (studies)
            {
                string studyUID = dataSet.GetString(0x0020000D);
                NovelStudy study = studies.FirstOrDefault(s => s.StudyInstanceUID == studyUID);
                if (study == null)
                {
                    study = new NovelStudy { StudyInstanceUID = studyUID };
                    studies.Add(study);
                }
                NovelInstance opened = study.GetSeries(dataSet.GetString(0x0020000E)).Add(Path.GetFullPath(path), dataSet);
                instances.Add(opened);
            }
        }
    }

    public class NovelStudy : NovelImageContainer
    {
        private readonly List<NovelSeries> series = new List<NovelSeries>();

        public string StudyInstanceUID { get; internal set; }

        internal NovelSeries GetSeries(string seriesUID)
        {
            NovelSeries found = series.FirstOrDefault(s => s.SeriesInstanceUID == seriesUID);
            if (found == null)
            {
                found = new NovelSeries { SeriesInstanceUID = seriesUID, ParentImageContainer = this };
                series.Add(found);
            }
            return found;
        }

        public override int GetImageCount()
        {
            return series.Sum(s => s.GetImageCount());
        }
    }

    /// <summary>The instances of one series, in instance number order.</summary>
    public class NovelSeries : NovelImageContainer
    {
        private readonly List<NovelInstance> instances = new List<NovelInstance>();

        public string SeriesInstanceUID { get; internal set; }

        /// <summary>Adds the instance of a file, or refreshes it when that file was opened before.</summary>
        internal NovelInstance Add(string path, DicomDataSet dataSet)
        {
            instances.RemoveAll(i => i.FilePath == path);
            NovelInstance added = new NovelInstance(path, dataSet) { ParentImageContainer = this };
            int index = instances.FindIndex(i => i.InstanceNumber > added.InstanceNumber);
            instances.Insert(index < 0 ? instances.Count : index, added);
            return added;
        }

        public int GetInstanceCount()
        {
            return instances.Count;
        }

        public NovelInstance GetInstanceAt(int index)
        {
            return instances[index];
        }

        internal List<NovelInstance> Instances
        {
            get { return instances.ToList(); }
        }

        public override int GetImageCount()
        {
            return instances.Count;
        }
    }

    public class NMDetectorInfo
    {
        public string[] ImagePositionPatient;
    }

    public class NMDetectorModule
    {
        public List<NMDetectorInfo> listDetectorInfoSQ = new List<NMDetectorInfo>();
    }

    public class NovelInstance
    {
        private readonly DicomDataSet dataSet;

        internal NovelInstance(string path, DicomDataSet dataSet)
        {
            this.dataSet = dataSet;
            FilePath = path;
            int number;
            int.TryParse(dataSet.GetString(0x00200013), out number);
            InstanceNumber = number;
            foreach (DicomDataSet item in dataSet.GetSequence(0x00540022))
            {
                nMDetectorModule.listDetectorInfoSQ.Add(new NMDetectorInfo { ImagePositionPatient = item.GetStrings(0x00200032) });
            }
        }

        internal string FilePath { get; private set; }
        internal int InstanceNumber { get; private set; }
        public NovelImageContainer ParentImageContainer { get; internal set; }
        public NMDetectorModule nMDetectorModule = new NMDetectorModule();

        public ushort Width
        {
            get { return dataSet.GetUShort(0x00280011); }
        }

        public ushort Height
        {
            get { return dataSet.GetUShort(0x00280010); }
        }

        /// <summary>Pixel Spacing: the row and column spacing in mm.</summary>
        public double[] PixelSpacing
        {
            get { return GetDoubles(0x00280030); }
        }

        internal double[] GetDoubles(uint tag)
        {
            return dataSet.GetStrings(tag).Select(ParseDouble).ToArray();
        }

        private static double ParseDouble(string text)
        {
            return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The frames of this instance's series: all for a negative index, else the one at that index.</summary>
        public List<NovelInstance> GetFrame_CT(int index)
        {
            List<NovelInstance> frames = ((NovelSeries)ParentImageContainer).Instances;
            return index < 0 ? frames : new List<NovelInstance> { frames[index] };
        }

        public T[] GetPixelData<T>() where T : struct
        {
            return dataSet.GetPixelData<T>();
        }

        public T GetDICOMTagValue<T>(DicomTag tag, T defaultValue)
        {
            string value = dataSet.GetString(tag.Key);
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Utils2020
{
    using NovelImageObjectNS;

    public static class utils
    {
        /// <summary>Image Position (Patient) of the instance.</summary>
        public static void getPatientPos(NovelInstance instance, ref double[] position)
        {
            position = instance.GetDoubles(0x00200032);
        }

        /// <summary>Image Orientation (Patient): the row and column direction cosines.</summary>
        public static void getPatientOrient(NovelInstance instance, ref double[] orientation)
        {
            orientation = instance.GetDoubles(0x00200037);
        }
    }
}
