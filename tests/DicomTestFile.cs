/*
 * Writes small DICOM files in explicit VR little endian for the reconstruction tests. Each file
 * has a 128-byte zero preamble and the DICM marker, followed by elements in ascending tag order.
 * These are the study and series UIDs, instance number, position, orientation, rows, columns,
 * spacing, rescale intercept and slope, a one-item sequence and the pixel data as OW. The sequence
 * item is built in memory first, because its length must be written before its content.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NovelReconManagerBus.Tests
{
    /// <summary>Writes small DICOM files (explicit VR little endian, 16-bit pixels) for the tests.</summary>
    public static class DicomTestFile
    {
        /// <summary>
        /// Position, orientation and spacing are backslash-separated DICOM multi-values; slope 1
        /// and intercept 0 leave the stored values unchanged when rescaled. The pixels are written
        /// as given, so a consistent image needs rows times columns values.
        /// </summary>
        public static void Write(string path, string studyUID, string seriesUID, int instanceNumber, ushort rows, ushort columns, ushort[] pixels,
            string position = "0\\0\\0", string orientation = "1\\0\\0\\0\\1\\0", string spacing = "1\\1", string slope = "1", string intercept = "0")
        {
            // The sequence item holds only an image position element, equal to the one written at
            // the top level.
            MemoryStream item = new MemoryStream();
            BinaryWriter itemWriter = new BinaryWriter(item);
            Element(itemWriter, 0x0020, 0x0032, "DS", Text(position));

            // BlockCopy copies the in-memory bytes, so each ushort goes low byte first on a
            // little-endian machine, as the transfer syntax expects; 6 pixels give 12 bytes.
            byte[] pixelBytes = new byte[pixels.Length * 2];
            Buffer.BlockCopy(pixels, 0, pixelBytes, 0, pixelBytes.Length);

            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // The 128 zero bytes and the ASCII DICM marker open a DICOM file ahead of the
                // first element.
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                // The tags keep ascending order, (0020,000D) through (0028,1053) and then
                // (0054,0022) and (7FE0,0010), so each new element must be placed by its tag.
                Element(writer, 0x0020, 0x000D, "UI", Text(studyUID));
                Element(writer, 0x0020, 0x000E, "UI", Text(seriesUID));
                Element(writer, 0x0020, 0x0013, "IS", Text(instanceNumber.ToString()));
                Element(writer, 0x0020, 0x0032, "DS", Text(position));
                Element(writer, 0x0020, 0x0037, "DS", Text(orientation));
                // BitConverter gives the ushort in machine byte order, two bytes, matching the
                // 2-byte US value length.
                Element(writer, 0x0028, 0x0010, "US", BitConverter.GetBytes(rows));
                Element(writer, 0x0028, 0x0011, "US", BitConverter.GetBytes(columns));
                Element(writer, 0x0028, 0x0030, "DS", Text(spacing));
                // Intercept (0028,1052) is written before slope (0028,1053) only to keep tag
                // order.
                Element(writer, 0x0028, 0x1052, "DS", Text(intercept));
                Element(writer, 0x0028, 0x1053, "DS", Text(slope));
                byte[] itemBytes = item.ToArray();
                // The item header is tag (FFFE,E000), written as two little-endian ushorts, then
                // the item's 4-byte length and its bytes, giving an item of defined length.
                byte[] sequence = BitConverter.GetBytes((ushort)0xFFFE).Concat(BitConverter.GetBytes((ushort)0xE000))
                    .Concat(BitConverter.GetBytes(itemBytes.Length)).Concat(itemBytes).ToArray();
                Element(writer, 0x0054, 0x0022, "SQ", sequence);
                Element(writer, 0x7FE0, 0x0010, "OW", pixelBytes);
            }
        }

        /// <summary>
        /// DICOM values must have even length, so odd text gets one trailing space: "1.2" becomes
        /// "1.2 ", while "1.2.1" becomes "1.2.1 ".
        /// </summary>
        private static byte[] Text(string value)
        {
            return Encoding.ASCII.GetBytes(value.Length % 2 == 0 ? value : value + " ");
        }

        /// <summary>
        /// Each element is group and element as 2-byte little-endian words from BinaryWriter, then
        /// the two-letter VR, then the length and the value.
        /// </summary>
        private static void Element(BinaryWriter writer, ushort group, ushort element, string vr, byte[] value)
        {
            writer.Write(group);
            writer.Write(element);
            writer.Write(Encoding.ASCII.GetBytes(vr));
            // OB, OW and SQ use the long form: two reserved zero bytes, then a 4-byte length.
            if (new[] { "OB", "OW", "SQ" }.Contains(vr))
            {
                writer.Write((ushort)0);
                writer.Write(value.Length);
            }
            else
            {
                // Other VRs carry a 2-byte length, so their values must stay below 65536 bytes.
                writer.Write((ushort)value.Length);
            }
            writer.Write(value);
        }
    }
}
