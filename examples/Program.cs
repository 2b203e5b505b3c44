/*
 * Runs one fast reconstruction and one positioning against the recon server from the command line.
 * It loads the platform config, connects the share, takes the matrix size from the first DICOM
 * projection under UID\Acquired and passes a scan description with that size to the fast recon
 * helper. It starts the reconstruction and blocks until the helper's completion action fires or 30
 * seconds pass. It then turns the result folder's recon.dat into 16-bit samples and a volume, and
 * prints the volume's size. Last, it starts a positioning with fixed parameters and prints the
 * named values it reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NovelBase;
using NovelBase.NovelNetConnector;
using NovelImageObjectNS;
using NovelMedicalPlatformConfigNS;
using NovelReconManagerBus;

namespace ModuleExample
{
    /// <summary>
    /// Plays the acquisition station's part for the recon server's module API: a fast
    /// reconstruction of the DICOM projections in share\UID\Acquired, then a position calculation
    /// by parameters. Run from out/bin: mono ModuleExample.exe UID
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly one argument is taken. A non-numeric one is not caught here: long.Parse
            // throws instead of the program returning 1.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ModuleExample.exe <command UID>");
                return 1;
            }
            long uid = long.Parse(args[0]);

            // The station loads the platform config and connects the share.
            NovelMedicalPlatformConfig config = NovelMedicalPlatformConfig.Instance();
            config.LoadConfig(Path.Combine(Directory.GetCurrentDirectory(), @"..\Config\NovelMedicalPlatformConfig.xml"));
            NetworkConnection.Connect(config.GetConfigValue("SystemConfig\\ShareDirection\\ServerPath"), config.GetConfigValue("SystemConfig\\ShareDirection\\Localpath"),
                config.GetConfigValue("SystemConfig\\ShareDirection\\LoginUser"), config.GetConfigValue("SystemConfig\\ShareDirection\\LoginPassword"));

            // Directory.GetFiles gives no set order, so the width and height of whichever file
            // comes first stand for every projection passed on below.
            string[] projections = Directory.GetFiles(NetworkConnection.GetServerPath() + "\\" + uid + "\\Acquired", "*.dcm");
            List<NovelInstance> opened = new List<NovelInstance>();
            NovelStudyTree.Instance().OpenDicomFile(projections[0], ref opened);
            ushort width = opened[0].Width;
            ushort height = opened[0].Height;

            FastReconTaskHelper fastRecon = FastReconTaskHelper.Instance;
            NmScanEntireProtoParam scan = new NmScanEntireProtoParam
            {
                NCmdUID = uid,
                GeneralScanParam = new GeneralScanParam(),
                StropCriteria = new StropCriteria(),
                DetImageParam = new DetImageParam { NMatrixX = width, NMatrixY = height, DPixelSizeX = 2, DPixelSizeY = 2 }
            };
            string resultFolder = null;
            // resultFolder goes in as null and is passed by ref; the recon.dat read below uses
            // whatever folder this call leaves in it.
            fastRecon.SetFastReconParam(scan, ref resultFolder, new List<AcqInfoNotify>(), "30000", "ScanDataForRecon.dat");

            // ManualResetEventSlim stays set once signalled, and the action is attached before
            // StartFastRecon. So Wait still returns true when completion comes before Wait is
            // reached.
            ManualResetEventSlim completed = new ManualResetEventSlim();
            fastRecon.FastReconComplateAction = () => completed.Set();
            NovelReconManager.Singleton.RegistFastReconInterface();
            NovelReconManager.Singleton.StartFastRecon();
            if (!completed.Wait(30000))
            {
                Console.WriteLine("the fast reconstruction did not complete");
                return 1;
            }
            NovelReconManager.Singleton.UnRegistFastReconInterface();

            List<float> reconData;
            List<ushort> reconShort;
            fastRecon.LoadDataFromReconRes(resultFolder + "\\recon.dat", out reconData);
            fastRecon.ConvertFloatDataToUShort(reconData, out reconShort, ushort.MaxValue);
            // The frame count is the number of projection files cast to ushort, so a count above
            // 65535 wraps around.
            Novel3DModel.Novel3DVolumeModel volume = fastRecon.Get3DModeData((ushort)projections.Length, width, height, reconShort);
            Console.WriteLine("volume: {0} x {1} x {2}", volume.Width, volume.Height, volume.Frames.Length);

            List<float> positionParam = new List<float> { 30, 120, 80, 15, 120, 80, -15, 400, 900, 10, 20, 30, 0, 0, 0, 100, 100, 100 };
            NovelReconManager.Singleton.StartMPHPositionByParam(positionParam);
            // The position output is read after a fixed 500 ms pause, not on a completion signal.
            Thread.Sleep(500);
            Dictionary<string, float> position = new Dictionary<string, float>();
            int length = 0;
            NovelReconManager.Singleton.PositionGetOutputInterface(position, ref length);
            foreach (KeyValuePair<string, float> result in position)
            {
                Console.WriteLine("{0} = {1}", result.Key, result.Value);
            }
            return 0;
        }
    }
}
