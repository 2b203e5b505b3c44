/*
 * Exercises the positioning calls of NovelReconManager.Singleton and PositionTaskHelper.Instance
 * in-process, with the shared ServerFixture created first through the Server collection. Outputs
 * reads the twelve named results back through PositionGetOutputInterface and checks their names
 * and order, so the tests compare plain float arrays by index. Param builds one fixed parameter
 * set, which the NM and CT tests write out and then look for line by line in the .ini files the
 * helper creates in the current directory. Other tests cover the registration matrix lookup, the
 * CT DICOM conversion to a raw volume and per-activity location XML copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MPHReconModule;
using NovelBase;
using NovelSPECTAcqDefine;
using NovelSPECTAcqDefine.NovelMPHDataDefine;
using Xunit;

namespace NovelReconManagerBus.Tests
{
    /// <summary>Positioning through the module API, as the station calls it in-process.</summary>
    [Collection("Server")]
    public class PositionTests
    {
        /// <summary>
        /// Expected keys of the output dictionary in enumeration order, so index 0 is fPos_R and
        /// index 11 is fPos_Heart_Z.
        /// </summary>
        private static readonly string[] OutputNames = { "fPos_R", "fPos_X1", "fPos_Y1", "fPos_A1", "fPos_X2", "fPos_Y2", "fPos_A2", "fPos_Z1", "fPos_H", "fPos_Heart_X", "fPos_Heart_Y", "fPos_Heart_Z" };
        private readonly PositionTaskHelper helper = PositionTaskHelper.Instance;

        /// <summary>
        /// Takes the fixture only so that xUnit starts the server before these tests run; no
        /// reference is kept.
        /// </summary>
        public PositionTests(ServerFixture server)
        {
        }

        private static float[] Outputs()
        {
            Dictionary<string, float> results = new Dictionary<string, float>();
            // The length the call reports is never checked; only the boolean result and the
            // dictionary contents are.
            int length = 0;
            Assert.True(NovelReconManager.Singleton.PositionGetOutputInterface(results, ref length));
            // Comparing the key collection checks both the names and their order, which the
            // index-based checks in the tests depend on.
            Assert.Equal(OutputNames, results.Keys);
            return results.Values.ToArray();
        }

        private static MPHPositionParamDefine Param()
        {
            // Patient codes are checked in the CT test: prone, FFS and right heart come out as 1,
            // and supine, HFS and left heart as 0. Voxel counts and sizes differ per axis, so each
            // written dimension line can be matched to its own value.
            return new MPHPositionParamDefine
            {
                NCmdUID = "77",
                ePatientPosType = NovelScanLocationParam.NovelPatientPositionType.NovelProne,
                ePatientOrienType = NovelScanLocationParam.NovelPatientOrientationType.NoveFFS,
                bIsRightHeart = true,
                ReconImageFilePath = "ct.raw",
                ReconImagDataOffSet = "0",
                iVovelNumX = 70, iVovelNumY = 71, iVovelNumZ = 50,
                fVovelSizeX = 4.5f, fVovelSizeY = 4, fVovelSizeZ = 2,
                NM2CTRegistrationMatrix = "1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1",
                RealTimePostionAxisValueIn = "1.5,2,3",
                CT_VOICenter = "10,20,30",
                CT_VOISize = "40,40,40"
            };
        }

        [Fact]
        public void PositionsAreCalculatedByParamAndFromTheNMParameterFileThatNamesACopyOfTheReconstruction()
        {
            // Eighteen values 1..18, of which only the first twelve come back, so index 11 turning
            // to 12 marks that this input has been taken.
            List<float> input = Enumerable.Range(1, 18).Select(i => (float)i).ToList();
            NovelReconManager.Singleton.StartMPHPositionByParam(input);
            // Processing is asynchronous, so the test polls for up to 5 s until the last output
            // reads 12.
            Assert.True(ServerFixture.WaitUntil(() => Outputs()[11] == 12f, 5000));
            Assert.Equal(input.Take(12), Outputs());
            // Seventeen values, one fewer than before; the outputs are expected to stay at 1..12,
            // so this input is not applied.
            NovelReconManager.Singleton.StartMPHPositionByParam(Enumerable.Repeat(9f, 17).ToList());
            // A fixed 300 ms pause gives any change time to appear before the outputs are compared
            // again.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(input.Take(12), Outputs());

            // The folder holds recon.dat while the parameter names recon_nm.dat; the byte check
            // below expects NMReconRes\recon_nm.dat under the current directory to hold
            // recon.dat's four bytes.
            string reconFolder = Path.Combine(Path.GetTempPath(), "nm-recon");
            Directory.CreateDirectory(reconFolder);
            File.WriteAllBytes(Path.Combine(reconFolder, "recon.dat"), new byte[] { 1, 2, 3, 4 });
            MPHPositionParamDefine param = Param();
            param.strReconResFolderPath = reconFolder;
            param.RECON_RESULT_DATA = "recon_nm.dat";
            Assert.True(helper.SetMPHPositionParam_NM(param));
            string[] lines = File.ReadAllLines("MPHAcqAutoPostionParFile-NM.ini");
            // For NM the file sets MPHPostionUseReconImage to 0, whereas the CT file sets 1, and
            // the axis values are copied from the parameter as given.
            Assert.Contains("MPHPostionUseReconImage = 0", lines);
            Assert.Contains("RealTimePostionAxisValueIn = 1.5,2,3", lines);
            // The image path points at the copy under the base directory and is written with a
            // doubled backslash before the file name.
            Assert.Contains("ReconImageFilePath = " + AppDomain.CurrentDomain.BaseDirectory + "NMReconRes\\\\recon_nm.dat", lines);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(Path.Combine("NMReconRes", "recon_nm.dat")));

            // Starting with true makes the first three outputs 1.5, 2 and 3, the
            // RealTimePostionAxisValueIn of the NM file, and the other nine 0; the poll waits for
            // index 0 to read 1.5.
            NovelReconManager.Singleton.StartMPHPosition(true);
            Assert.True(ServerFixture.WaitUntil(() => Outputs()[0] == 1.5f, 5000));
            Assert.Equal(new[] { 1.5f, 2, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, Outputs());

            // Pause, continue and stop are called in this order without checks; only
            // UnInitPositionInterface returning true is asserted.
            NovelReconManager.Singleton.PauseMPHPosition();
            NovelReconManager.Singleton.ContinueMPHPosition();
            NovelReconManager.Singleton.StopMPHPosition();
            Assert.True(NovelReconManager.Singleton.UnInitPositionInterface());
        }

        [Fact]
        public void TheCTParameterFileTakesThePatientCodesAndTheReconImage()
        {
            // The default Param yields code 1 for prone, FFS and right heart, and passes the CT
            // image path, its dimensions and the strings through unchanged.
            Assert.True(helper.SetMPHPositionParam_CT(Param()));
            string[] lines = File.ReadAllLines("MPHAcqAutoPostionParFile-CT.ini");
            foreach (string line in new[] { "PatientPosition = 1", "PatientOrientation = 1", "HeartPostion = 1", "MPHPostionUseReconImage = 1",
                "ReconImageFilePath = ct.raw", "ReconImageDimSizeY = 71", "ReconImagePixelSpacingX = 4.5", "NM2CTRegistrationMatrix = 1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1",
                "RealTimePostionAxisValueIn = 1.5,2,3", "CT_VOICenter = 10,20,30", "CT_VOISize = 40,40,40" })
            {
                Assert.Contains(line, lines);
            }

            MPHPositionParamDefine param = Param();
            param.ePatientPosType = NovelScanLocationParam.NovelPatientPositionType.NovelSupine;
            param.ePatientOrienType = NovelScanLocationParam.NovelPatientOrientationType.NoveHFS;
            param.bIsRightHeart = false;
            Assert.True(helper.SetMPHPositionParam_CT(param));
            // Skip(1).Take(3) expects the three patient codes on the second to fourth lines, in
            // this order, right after the first line.
            Assert.Equal(new[] { "PatientPosition = 0", "PatientOrientation = 0", "HeartPostion = 0" }, File.ReadAllLines("MPHAcqAutoPostionParFile-CT.ini").Skip(1).Take(3));
        }

        [Fact]
        public void TheRegistrationMatrixComesFromTheCalibrationOfTheCollimatorAndDetectorMode()
        {
            // Builds a protocol with only the collimator name and detector mode set, the two
            // inputs this test varies, and returns the helper's matrix string.
            Func<string, long, string> matrix = (collimator, detectorMode) => helper.GetNM2CTRegistrationMatrix(new NmScanEntireProtoParam
            {
                DetImageParam = new DetImageParam { StrCollName = collimator },
                ScanLocationParam = new ScanLocationParam { NDetectorMode = detectorMode }
            });
            // Each collimator and mode pair expects its own matrix string; the HEGP mode 2 case is
            // expected with two decimals, the other two without.
            Assert.Equal("1,0,0,12.5,0,1,0,-4.25,0,0,1,310,0,0,0,1", matrix("MPH", 0));
            Assert.Equal("0,1,0,2,1,0,0,3,0,0,1,4,0,0,0,1", matrix("PINHOLE", 1));
            Assert.Equal("1.00,0.00,0.00,0.00,0.00,1.00,0.00,0.00,0.00,0.00,1.00,0.00,0.00,0.00,0.00,1.00", matrix("HEGP", 2));
        }

        [Theory]
        [InlineData(new[] { 10.0, 5.0, 0.0 }, new[] { 3, 2, 1 })]
        [InlineData(new[] { 0.0, 5.0, 10.0 }, new[] { 1, 2, 3 })]
        public void TheCTSeriesBecomesARescaledVolumeFromFeetToHead(double[] sliceZ, int[] expectedSliceOrder)
        {
            // The conversion reads the CTDicom folder under the base directory, so the folder is
            // recreated to hold only the three slices written here.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CTDicom");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            // The series UID ends in the first slice's Z, so the two cases write different series.
            string series = "1.3.9." + sliceZ[0];
            for (int i = 0; i < 3; i++)
            {
                // File i holds stored value 1001+i in all four pixels of a 2x2 image, so each
                // output slice can be identified by its value after rescaling.
                ushort stored = (ushort)(1000 + i + 1);
                DicomTestFile.Write(Path.Combine(folder, "ct" + i + ".dcm"), "1.3", series, i + 1, 2, 2, new[] { stored, stored, stored, stored },
                    position: "-1.5\\2\\" + sliceZ[i], spacing: "0.5\\0.75", slope: "2", intercept: "-1024");
            }

            List<float> volume;
            // Seeded with a Stale entry, which the exact comparison below requires to be gone
            // after the call.
            Dictionary<string, string> info = new Dictionary<string, string> { { "Stale", "1" } };
            string raw = helper.ConvertCTDcmToRawData(out volume, ref info);

            // With slope 2 and intercept -1024, slice n becomes 2*(1000+n)-1024, so slice 1 gives
            // 978. The lowest Z comes first: Z 10, 5, 0 yields slices 3, 2, 1 whatever the file
            // order.
            Assert.Equal(expectedSliceOrder.SelectMany(n => Enumerable.Repeat(2f * (1000 + n) - 1024, 4)), volume);
            List<float> written;
            // Reading the returned path back with the fast recon loader must give the same floats,
            // so the raw file holds exactly the volume.
            FastReconTaskHelper.Instance.LoadDataFromReconRes(raw, out written);
            Assert.Equal(volume, written);
            // ImagePositionPatientZ is copied from info itself, so only the width, height, frame
            // count, X, Y and spacing are pinned here; the spacing string 0.5\0.75 splits into X
            // and Y.
            Assert.Equal(new Dictionary<string, string>
            {
                { "Width", "2" }, { "Height", "2" }, { "FrameCount", "3" },
                { "ImagePositionPatientX", "-1.5" }, { "ImagePositionPatientY", "2" }, { "ImagePositionPatientZ", info["ImagePositionPatientZ"] },
                { "PixelSpacingX", "0.5" }, { "PixelSpacingY", "0.75" }
            }, info);
            // Z only has to be one of the slice positions.
            Assert.Contains(double.Parse(info["ImagePositionPatientZ"]), sliceZ);
        }

        [Fact]
        public void LocationParametersAreCopiedOncePerActivityAndReadBackOrFromTheTemplate()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mph-location");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            // A relative path, resolved from the current directory, which the fixture sets to the
            // bin folder.
            string template = @"..\Config\Algorithm\Templates\Recon\MPHLocationParam_Template.xml";

            // An object is returned before any copy for activity A1 exists.
            Assert.NotNull(helper.ReadMPHConfigParam(folder, "MPHLocation_", "A1", template));
            helper.SaveMPHConfigParam(folder, "MPHLocation_", "A1", template);
            string saved = Path.Combine(folder, "MPHLocation_A1.xml");
            Assert.True(File.Exists(saved));
            // Marks the copy, so that it is clear whether the next save replaces it.
            File.WriteAllText(saved, "<MPHLocationParam><!-- this activity's --></MPHLocationParam>");
            // The second save keeps the marked file, so a copy is made only while the activity's
            // file is missing.
            helper.SaveMPHConfigParam(folder, "MPHLocation_", "A1", template);
            Assert.Contains("this activity's", File.ReadAllText(saved));
            Assert.IsType<MPHLocationParam>(helper.ReadMPHConfigParam(folder, "MPHLocation_", "A1", template));

            // An unparsable activity file gives null; there is no fall back to the template.
            File.WriteAllText(saved, "not xml");
            Assert.Null(helper.ReadMPHConfigParam(folder, "MPHLocation_", "A1", template));
        }
    }
}
