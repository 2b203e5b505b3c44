/*
 * Drives fast reconstruction in-process through FastReconTaskHelper.Instance and
 * NovelReconManager.Singleton. The main test writes two projection files into the share folder and
 * has SetFastReconParam turn them into a data file and MPHRecon.ini. It then starts the fast recon
 * through the manager, waits for the completion action, and reads recon.dat back into a volume.
 * The other tests cover registration counting, the float, byte and ushort conversions, splitting
 * data into frames, reading the cfg file, and placing the platform config's static frames on an
 * image. The "Server" collection keeps these tests from running in parallel with the other tests
 * in that collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NovelBase;
using NovelBase.NovelNetConnector;
using NovelSPECTAcqDefine.NovelMPHDataDefine;
using Xunit;

namespace NovelReconManagerBus.Tests
{
    /// <summary>Fast reconstruction through the module API, as the station calls it in-process.</summary>
    [Collection("Server")]
    public class FastReconTests
    {
        /// <summary>
        /// The helper is one shared instance, so state set on it here, such as
        /// FastReconComplateAction, remains set for later tests.
        /// </summary>
        private readonly FastReconTaskHelper helper = FastReconTaskHelper.Instance;

        /// <summary>
        /// The collection's ServerFixture is taken only so that xUnit creates it before these tests
        /// run; the instance is not kept.
        /// </summary>
        public FastReconTests(ServerFixture server)
        {
        }

        [Fact]
        public void PreparedProjectionsAreReconstructedAndReadBackIntoAVolume()
        {
            // The data folder is named after NCmdUID under the share path. It is emptied first so
            // that files left from an earlier run add no projections.
            string acquired = Path.Combine(NetworkConnection.GetServerPath(), "4242", "Acquired");
            if (Directory.Exists(acquired))
            {
                Directory.Delete(acquired, true);
            }
            Directory.CreateDirectory(acquired);
            // There are two frames of 2 rows by 3 columns in the same study and series, numbered 1
            // and 2, holding the values 1 to 12 between them.
            DicomTestFile.Write(Path.Combine(acquired, "p1.dcm"), "1.2", "1.2.1", 1, 2, 3, new ushort[] { 1, 2, 3, 4, 5, 6 });
            DicomTestFile.Write(Path.Combine(acquired, "p2.dcm"), "1.2", "1.2.1", 2, 2, 3, new ushort[] { 7, 8, 9, 10, 11, 12 });
            // NMatrixX 3 and NMatrixY 2 match the files' columns and rows. The two phase times,
            // 1000 and 2000, are expected back in the ini as TimeSlices 1000,2000 with nTimeSlice
            // 2.
            NmScanEntireProtoParam param = new NmScanEntireProtoParam
            {
                NCmdUID = 4242,
                GeneralScanParam = new GeneralScanParam { NScanType = (int)NovelAcquireServerDefine.ScanMode.PlanarDyna },
                StropCriteria = new StropCriteria { VecPlanarDynamicPhase = { new PlanarDynamicPhase { NEachFrameTime = 1000 }, new PlanarDynamicPhase { NEachFrameTime = 2000 } } },
                DetImageParam = new DetImageParam { NMatrixX = 3, NMatrixY = 2, DPixelSizeX = 2.5, DPixelSizeY = 1.25 }
            };
            // The expected ini line MotorValue_1 = 1.5,2,0,0,0,0,0,0,-3, puts the gantry position
            // 1.5 first, X1 2 second and the table height -3 ninth. Zeros fill the places between,
            // and a comma ends the line.
            List<AcqInfoNotify> positions = new List<AcqInfoNotify> { new AcqInfoNotify { StAcqPos = new AcqPos { FGantryPos = 1.5f, FX1Pos = 2, FTableHeight = -3 } } };

            string resultFolder = null;
            // 30000 is expected as AcqTime_MS and the file name as the end of ProjectionFileName;
            // resultFolder is filled in by the call.
            Assert.True(helper.SetFastReconParam(param, ref resultFolder, positions, "30000", "ScanDataForRecon.dat"));
            Assert.True(Directory.Exists(resultFolder));
            // ProjectionFileName must equal this text character for character, including its
            // backslashes after the share path.
            string projection = NetworkConnection.GetServerPath() + "\\4242\\Acquired\\ScanDataForRecon.dat";
            // Assert.Contains compares whole lines, so the spaces around each = are part of what
            // is checked.
            string[] ini = File.ReadAllLines("MPHRecon.ini");
            foreach (string line in new[] { "outputFolder = " + resultFolder, "ProjectionFileName = " + projection, "MotorValue_1 = 1.5,2,0,0,0,0,0,0,-3,",
                "AcqTime_MS = 30000", "ImagesizeX = 3", "ImagesizeZ = 2", "PixelSizeX = 2.5", "PixelSizeZ = 1.25", "TimeSlices = 1000,2000", "nTimeSlice = 2" })
            {
                Assert.Contains(line, ini);
            }
            List<float> projectionData;
            helper.LoadDataFromReconRes(projection, out projectionData);
            // Sorting makes the check independent of the order the values are stored in. The
            // sorted values must be exactly 1 to 12, so each pixel of both files appears once.
            Assert.Equal(Enumerable.Range(1, 12).Select(i => (float)i), projectionData.OrderBy(f => f));

            ManualResetEventSlim completed = new ManualResetEventSlim();
            // The action is set before StartFastRecon so that a completion reported at once is not
            // missed; the event stays set until Wait reads it.
            helper.FastReconComplateAction = () => completed.Set();
            Assert.True(NovelReconManager.Singleton.RegistFastReconInterface());
            Assert.True(NovelReconManager.Singleton.StartFastRecon());
            Assert.True(completed.Wait(10000));
            // Pause, continue and stop are each expected to return true even after the recon has
            // completed.
            Assert.True(NovelReconManager.Singleton.PauseFastRecon());
            Assert.True(NovelReconManager.Singleton.ContinueFastRecon());
            Assert.True(NovelReconManager.Singleton.StopFastRecon());
            Assert.True(NovelReconManager.Singleton.UnRegistFastReconInterface());

            List<float> reconData;
            List<ushort> reconShort;
            helper.LoadDataFromReconRes(resultFolder + "\\recon.dat", out reconData);
            // recon.dat in the result folder is expected to hold the projection values in the same
            // order.
            Assert.Equal(projectionData, reconData);
            helper.ConvertFloatDataToUShort(reconData, out reconShort, 65535);
            // As in the frame-splitting test, the first argument is the frame count and each frame
            // holds the second times the third argument samples: 3 x 2 = 6, twice, for the 12
            // values here.
            Novel3DModel.Novel3DVolumeModel volume = helper.Get3DModeData(2, 3, 2, reconShort);
            Assert.Equal(2, volume.Frames.Length);
            Assert.Equal(reconShort.Take(6), volume.Frames[0]);
            Assert.Equal(reconShort.Skip(6), volume.Frames[1]);

            // Projections that cannot be converted fail the parameter step.
            Directory.CreateDirectory(Path.Combine(NetworkConnection.GetServerPath(), "4243", "Acquired"));
            param.NCmdUID = 4243;
            Assert.False(helper.SetFastReconParam(param, ref resultFolder, positions, "30000", "ScanDataForRecon.dat"));
        }

        [Fact]
        public void OnlyTheFirstRegistrationInitialisesAndTheCountFallsBackOnUnregister()
        {
            // m_FastReconRegistCount is static and can be changed by other tests, so only its
            // change from this starting value is checked: up 1 per Regist and down 1 per UnRegist.
            int before = NovelReconManager.m_FastReconRegistCount;
            Assert.True(NovelReconManager.Singleton.RegistFastReconInterface());
            Assert.True(NovelReconManager.Singleton.RegistFastReconInterface());
            Assert.Equal(before + 2, NovelReconManager.m_FastReconRegistCount);
            Assert.True(NovelReconManager.Singleton.UnRegistFastReconInterface());
            Assert.True(NovelReconManager.Singleton.UnRegistFastReconInterface());
            Assert.Equal(before, NovelReconManager.m_FastReconRegistCount);
        }

        [Fact]
        public void ConversionsScaleToTheMaximumClipAtPixMaxAndPairBytes()
        {
            List<ushort> scaled;
            // Values are scaled so the largest input reaches the top of the ushort range and are
            // then clipped at the given maximum. With the largest input 4, 1 gives 16384 and 2
            // gives 32768, while 4 would be about 65535 and is cut to 40000.
            helper.ConvertFloatDataToUShort(new List<float> { 0f, 1f, 2f, 4f }, out scaled, 40000);
            Assert.Equal(new ushort[] { 0, 16384, 32768, 40000 }, scaled);
            // Here the largest input is 0: the expected result is all zeros, with -1 giving 0
            // rather than a negative or wrapped value.
            helper.ConvertFloatDataToUShort(new List<float> { 0f, -1f }, out scaled, 40000);
            Assert.Equal(new ushort[] { 0, 0 }, scaled);

            List<ushort> paired;
            // Bytes pair low byte first: 1,2 give 0x0201 and 3,4 give 0x0403. The odd fifth byte
            // is dropped, and empty input gives null rather than an empty list.
            helper.ConvertByteDataToUShort(new byte[] { 1, 2, 3, 4, 5 }, out paired);
            Assert.Equal(new ushort[] { 0x0201, 0x0403 }, paired);
            helper.ConvertByteDataToUShort(new byte[0], out paired);
            Assert.Null(paired);

            List<float> floats;
            // Ushort values become floats unscaled, so 65535 stays 65535.
            helper.ConvertUShortToFloatData(new List<ushort> { 0, 65535 }, out floats);
            Assert.Equal(new[] { 0f, 65535f }, floats);
        }

        [Fact]
        public void AVolumeSplitsIntoEqualFramesAndDropsTheRemainder()
        {
            // Frames of 2 x 1 = 2 samples from 5 values give two full frames; the fifth value is
            // dropped.
            Novel3DModel.Novel3DVolumeModel volume = helper.Get3DModeData(2, 2, 1, new List<ushort> { 1, 2, 3, 4, 5 });
            Assert.Equal(new ushort[] { 1, 2 }, volume.Frames[0]);
            Assert.Equal(new ushort[] { 3, 4 }, volume.Frames[1]);
        }

        [Fact]
        public void ConfigInfoReadsItsKeysAndKeepsTheDefaultsOfMissingOnes()
        {
            string path = Path.GetTempFileName();
            // The file sets frames, X voxel size and Z voxel count; the key spellings are those
            // the reader is expected to match, and Other is expected to be ignored.
            File.WriteAllLines(path, new[] { "FrameNum = 3", "VovelSizeX = 2.5", "VovelNumZ = 40", "Other = 1" });
            ushort frames;
            float sizeX, sizeY, sizeZ;
            int numX, numY, numZ;
            Assert.True(helper.GetConfigInfoFromCfgFile(path, out frames, out sizeX, out sizeY, out sizeZ, out numX, out numY, out numZ));
            // Missing keys keep their defaults: Y and Z size 4, X and Y count 70.
            Assert.Equal(new object[] { (ushort)3, 2.5f, 4f, 4f, 70, 70, 40 }, new object[] { frames, sizeX, sizeY, sizeZ, numX, numY, numZ });
            // A file that does not exist gives false.
            Assert.False(helper.GetConfigInfoFromCfgFile(path + ".missing", out frames, out sizeX, out sizeY, out sizeZ, out numX, out numY, out numZ));
        }

        [Fact]
        public void StaticFramesFromThePlatformConfigArePlacedOnTheImageAndCutOut()
        {
            List<StaticImage> images = new List<StaticImage>();
            // The static images come from the platform config loaded for the server. The third,
            // SA, starts at X -25 and Z 0 with a 50-unit side on detector 2.
            helper.LoadImageSetFromXML(ref images);
            Assert.Equal(new[] { "HLA", "VLA", "SA" }, images.Select(i => i.strStaticImageName));
            Assert.Equal(new[] { -25, 0, 50, 2 }, new[] { images[2].nStartPointX_mm, images[2].nStartPointZ_mm, images[2].nRectSide_mm, images[2].nDetector_Num });

            Dictionary<string, FramePostInfo> frames = new Dictionary<string, FramePostInfo>();
            // The SA numbers fit 0.5 as the scale and half of 64 as the centre. X0 is 32 +
            // (-25)(0.5) = 19.5 and Y0 is 32 + 0(0.5) = 32. The side is 50 x 0.5 = 25 and the
            // sizes are 1 / 0.5 = 2.
            Assert.True(helper.GetFramePost(images, ref frames, 0.5, 0.5, 64, 64));
            FramePostInfo sa = frames["SA"];
            Assert.Equal(new[] { 19.5, 32, 25, 25, 2, 2 }, new[] { sa.dX0, sa.dY0, sa.dDimX, sa.dDimY, sa.dSizeX, sa.dSizeY });

            // A 2x2 frame whose rows run up from row 1 of a 4x4 image, in its top-left corner.
            byte[] image = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            List<byte> cut = new List<byte>();
            helper.ConvertFramePost(ref cut, image, new FramePostInfo { dX0 = 0, dY0 = 1, dDimX = 2, dDimY = 2 }, 4, 4);
            // Image row r holds bytes 4r to 4r+3, so row 1 gives 4,5 and row 0 gives 0,1 for
            // columns 0 and 1.
            Assert.Equal(new byte[] { 4, 5, 0, 1 }, cut);
        }
    }
}
