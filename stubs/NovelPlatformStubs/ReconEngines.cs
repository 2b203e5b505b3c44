// Stand-ins for the MPH and Tomo reconstruction engines (MPHRecon, TomoRecon). They reconstruct
// nothing: doRecon reports Alg_Start, Alg_Progress and Alg_Complete for the param's ReconID and
// fills the result with that ReconID and 0. The status callback is engine-wide: one
// registration serves every instance of that engine, and a new one replaces the old.
using System.Collections.Concurrent;
using System.IO;
using NovelReconManagerBus;

namespace MPHRecon
{
    public delegate void ReconStatusCallback(ReconStatus status);

    public interface IMPHRecon
    {
        void registMessageCallback(ReconStatusCallback callback);
        int doRecon(MPHReconParam_Proto_Ex param, ref ReconResult_Proto result);
        ReconEngineInfo GetReconEngineInfo(string info);
        void Stop();
        void Pause();
        void Continue();
    }

    public static class MPHReconFactory
    {
        /// <summary>Takes the engine's ini (the MPH config template); it must exist.</summary>
        public static void init(string iniPath)
        {
            if (!File.Exists(iniPath))
            {
                throw new FileNotFoundException("MPHRecon ini not found", iniPath);
            }
        }

        public static IMPHRecon getMPHReconInstance()
        {
            return new StandInEngine("MPHRecon");
        }
    }

    /// <summary>The engine behind both stand-in factories.</summary>
    internal class StandInEngine : IMPHRecon, TomoRecon.ITomoRecon
    {
        private static readonly ConcurrentDictionary<string, ReconStatusCallback> statusCallbacks = new ConcurrentDictionary<string, ReconStatusCallback>();
        private readonly string engineName;
        private string reconID = "";

        public StandInEngine(string name)
        {
            engineName = name;
        }

        public void registMessageCallback(ReconStatusCallback callback)
        {
            statusCallbacks[engineName] = callback;
        }

        public int doRecon(MPHReconParam_Proto_Ex param, ref ReconResult_Proto result)
        {
            return Run(param.ReconID, ref result);
        }

        public int doRecon(TomoReconParam_Proto_Ex param, ref ReconResult_Proto result)
        {
            return Run(param.ReconID, ref result);
        }

        private int Run(string id, ref ReconResult_Proto result)
        {
            reconID = id;
            Report("Alg_Start", 0);
            Report("Alg_Progress", 50);
            Report("Alg_Complete", 100);
            result.ReconID = id;
            result.Result = 0;
            return 0;
        }

        public ReconEngineInfo GetReconEngineInfo(string info)
        {
            return new ReconEngineInfo { EngineName = engineName, QueryInfo = info };
        }

        public void Stop()
        {
            Report("Alg_Stop", 0);
        }

        public void Pause()
        {
            Report("Alg_Pause", 0);
        }

        public void Continue()
        {
            Report("Alg_Continue", 0);
        }

        private void Report(string statusType, int progress)
        {
            ReconStatusCallback callback;
            if (statusCallbacks.TryGetValue(engineName, out callback))
            {
                callback(new ReconStatus { ReconID = reconID, StatusType = statusType, Progress = progress });
            }
        }
    }
}

namespace TomoRecon
{
    using MPHRecon;

    public interface ITomoRecon
    {
        void registMessageCallback(ReconStatusCallback callback);
        int doRecon(TomoReconParam_Proto_Ex param, ref ReconResult_Proto result);
        ReconEngineInfo GetReconEngineInfo(string info);
        void Stop();
        void Pause();
        void Continue();
    }

    public static class TomoReconFactory
    {
        public static ITomoRecon getTomoReconInstance()
        {
            return new StandInEngine("TomoRecon");
        }
    }
}
