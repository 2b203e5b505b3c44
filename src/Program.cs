using System;
using System.Threading;

namespace NovelReconManagerBus
{
    /// <summary>
    /// Starts the recon server as the host does: the server and its bus node, then the MPH and
    /// Tomo engines, and keeps it running until the process is ended.
    /// </summary>
    class Program
    {
        internal static void Main(string[] args)
        {
            bool started = NovelReconManager.Singleton.StartReconServer();
            NovelReconManager.Singleton.RegistMPHReconInterface();
            NovelReconManager.Singleton.RegistTomoReconInterface();
            Console.WriteLine(started ? "NovelReconServer started" : "NovelReconServer failed to start");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
