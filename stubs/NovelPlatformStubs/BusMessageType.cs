// Stand-in for the platform's bus event names (NovelBusMessageDefine.BusMessageType): the
// replies the recon server broadcasts to its commands.
namespace NovelBusMessageDefine
{
    public static class BusMessageType
    {
        public const string ReconServer_MPH_InitRecon_Event = "ReconServer_MPH_InitRecon_Event";
        public const string ReconServer_MPH_StartRecon_Event = "ReconServer_MPH_StartRecon_Event";
        public const string ReconServer_MPH_StopRecon_Event = "ReconServer_MPH_StopRecon_Event";
        public const string ReconServer_MPH_PauseRecon_Event = "ReconServer_MPH_PauseRecon_Event";
        public const string ReconServer_MPH_ContinueRecon_Event = "ReconServer_MPH_ContinueRecon_Event";
        public const string ReconServer_MPH_Query_ReconEngineInfo_Event = "ReconServer_MPH_Query_ReconEngineInfo_Event";
        public const string ReconServer_PH_InitRecon_Event = "ReconServer_PH_InitRecon_Event";
        public const string ReconServer_PH_StartRecon_Event = "ReconServer_PH_StartRecon_Event";
        public const string ReconServer_PH_StopRecon_Event = "ReconServer_PH_StopRecon_Event";
        public const string ReconServer_PH_PauseRecon_Event = "ReconServer_PH_PauseRecon_Event";
        public const string ReconServer_PH_ContinueRecon_Event = "ReconServer_PH_ContinueRecon_Event";
        public const string ReconServer_PH_Query_ReconEngineInfo_Event = "ReconServer_PH_Query_ReconEngineInfo_Event";
    }
}
