/*
 * Connects bus messages to the Tomo reconstruction engine for two job kinds. Each start request is
 * routed by its ReconType string to the task manager for that kind, which InitTomoReconTaskManager
 * must have created beforehand. Engines are cached by reconstruction ID whatever the kind, so
 * Stop, Pause and Continue need only the ID. Status events, results, engine info replies and
 * errors are broadcast on the bus socket under PH event names. A re-init command waits for a timer
 * tick at which both task managers report they can re-initialise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NovelLogManagement;
using Google.Protobuf;

namespace NovelReconManagerBus
{
    /// <summary>
    /// Singleton front for the Tomo engine. FBP and OSEM jobs have separate task managers, but all
    /// engines, results and status events go through one shared dictionary, and every doRecon
    /// through one shared lock; the dictionary is its own lock.
    /// </summary>
    public class TomoReconTaskHelper
    {
        /// <summary>
        /// 单实例初使化对象
        /// </summary>
        private static TomoReconTaskHelper _instance = null;
        /// <summary>
        /// 实例化唯一的本类对象
        /// </summary>
        public static TomoReconTaskHelper Instance
        {
            // Double-checked creation: the lock is taken only while no instance exists, and the
            // inner test keeps two racing threads from each building one.
            get
            {
                if (_instance == null)
                {
                    lock (lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new TomoReconTaskHelper();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Tomo重建收到了重新Init的命令
        /// </summary>
        private bool m_IsTomoReconReceiveReInitCommand = false;

        private string m_errorMsgDef = "Recon_Server_Error";

        /// <summary>
        /// Static, so the singleton creation, FBP runs, OSEM runs and engine info queries all
        /// contend for this one object.
        /// </summary>
        private static readonly object lockObj = new object();

        /// <summary>
        /// 按重建ID缓存的Tomo重建引擎
        /// </summary>
        public Dictionary<string, TomoRecon.ITomoRecon> m_ReconCoreDictionary = new Dictionary<string, TomoRecon.ITomoRecon>();

        /// <summary>
        /// Each stays null until InitTomoReconTaskManager is called for its kind; the re-init check
        /// needs both to be set.
        /// </summary>
        private TomoReconTaskManager m_TomoReconTaskManager_FBP = null;
        private TomoReconTaskManager m_TomoReconTaskManager_OSEM = null;

        /// <summary>
        /// These defaults only feed the MaxTaskNum properties. The managers are created only by
        /// InitTomoReconTaskManager with the caller's value, so the defaults never reach a task
        /// manager.
        /// </summary>
        private int m_MaxTaskNum_FBP = 10;
        public int MaxTaskNum_FBP
        {
            get { return m_MaxTaskNum_FBP; }
        }

        private int m_MaxTaskNum_OSEM = 4;
        public int MaxTaskNum_OSEM
        {
            get { return m_MaxTaskNum_OSEM; }
        }

        /// <summary>
        /// StartTomoReconCalculate compares these exactly and case-sensitively with the request's
        /// ReconType.
        /// </summary>
        public static string TOMO_TYPE_FBP = "FBP";
        public static string TOMO_TYPE_OSEM = "OSEM";

        private TomoReconTaskHelper() { }

        /// <summary>
        /// Timer Elapsed handler. The conditions run in order: the flag, then FBP, then OSEM. So
        /// the managers are queried only while a re-init is pending, and a missing OSEM manager
        /// throws only once FBP reports ready. If either manager is busy, the flag stays set for
        /// the next tick. InitTomoReconCalculate swallows its own errors, so the flag is cleared
        /// even after a logged failure.
        /// </summary>
        public void CheckIsTomoReconCanReInit(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (m_IsTomoReconReceiveReInitCommand &&
                    m_TomoReconTaskManager_FBP.CheckIsCanReInit() &&
                    m_TomoReconTaskManager_OSEM.CheckIsCanReInit())
                {
                    UnInitializeTomoReconCalculate();
                    InitTomoReconCalculate();
                    m_IsTomoReconReceiveReInitCommand = false;
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "CheckIsTomoReconCanReInit",
                    "CheckIsTomoReconCanReInit() catch ex: {0}", ex.ToString());
                //error Back
                SendTomoReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// A type other than Tomo_FBP or Tomo_OSEM returns false without asking either manager.
        /// </summary>
        public bool CheckIsAppendMaxCount(TomoReconType tomoRecon_Type)
        {
            bool result = false;
            if (tomoRecon_Type == TomoReconType.Tomo_FBP)
            {
                result = m_TomoReconTaskManager_FBP.CheckIsAppendMaxCount();
            }
            else if (TomoReconType.Tomo_OSEM == tomoRecon_Type)
            {
                result = m_TomoReconTaskManager_OSEM.CheckIsAppendMaxCount();
            }
            return result;
        }

        /// <summary>
        /// Creates or replaces only the manager for the given kind, and an unrecognised kind
        /// changes nothing. Both kinds must be set up before the re-init check runs and before
        /// requests of that kind arrive.
        /// </summary>
        public void InitTomoReconTaskManager(TomoReconType tomoRecon_Type, int maxTaskNum)
        {
            if (tomoRecon_Type == TomoReconType.Tomo_FBP)
            {
                m_MaxTaskNum_FBP = maxTaskNum;
                m_TomoReconTaskManager_FBP = new TomoReconTaskManager()
                {
                    AutoCancelPreviousTask = false,
                    UseSingleThread = true,
                    TaskMaxRunNum = maxTaskNum
                };
            }
            else if (TomoReconType.Tomo_OSEM == tomoRecon_Type)
            {
                m_MaxTaskNum_OSEM = maxTaskNum;
                m_TomoReconTaskManager_OSEM = new TomoReconTaskManager()
                {
                    AutoCancelPreviousTask = false,
                    UseSingleThread = true,
                    TaskMaxRunNum = maxTaskNum
                };
            }
        }

        /// <summary>
        /// There is no config file step here: the factory instance is fetched and its status
        /// callback registered. On failure the broadcast carries the fixed m_errorMsgDef text
        /// rather than the exception, so the details appear only in the log.
        /// </summary>
        public void InitTomoReconCalculate()
        {
            TomoRecon.ITomoRecon tomoRecon;
            try
            {
                tomoRecon = TomoRecon.TomoReconFactory.getTomoReconInstance();
                tomoRecon.registMessageCallback(OnTomoReconStatusChanged);
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "InitTomoReconCalculate", "InitTomoReconCalculate() catch ex: {0}", ex.ToString());
                //error Back
                SendTomoReconServerError(m_errorMsgDef);
            }
        }

        public void UnInitializeTomoReconCalculate()
        {
        }

        /// <summary>
        /// Only sets the flag; CheckIsTomoReconCanReInit performs the re-init once both managers
        /// allow it.
        /// </summary>
        public void ReInitTomoRecon()
        {
            m_IsTomoReconReceiveReInitCommand = true;
        }

        /// <summary>
        /// The engine is cached under the ID before the type is checked. A ReconType other than FBP
        /// or OSEM therefore still adds a dictionary entry but queues no job and sends no reply.
        /// Both branches send their result under the same event name, so listeners cannot tell FBP
        /// from OSEM by the event. Because the method is async void, the caller cannot await
        /// completion.
        /// </summary>
        public async void StartTomoReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                TomoRecon.ITomoRecon _reconCore = null;
                // Malformed bytes make ParseFrom throw; the catch below logs this and broadcasts
                // the exception text.
                TomoReconParam_Proto_Ex _tomoReconParam_Proto_Ex = TomoReconParam_Proto_Ex.Parser.ParseFrom(busMessage.pData);
                if (_tomoReconParam_Proto_Ex != null)
                {
                    lock (m_ReconCoreDictionary)
                    {
                        if (m_ReconCoreDictionary.ContainsKey(_tomoReconParam_Proto_Ex.ReconID))
                        {
                            _reconCore = m_ReconCoreDictionary[_tomoReconParam_Proto_Ex.ReconID];
                        }
                        else
                        {
                            _reconCore = TomoRecon.TomoReconFactory.getTomoReconInstance();
                            m_ReconCoreDictionary.Add(_tomoReconParam_Proto_Ex.ReconID, _reconCore);
                        }
                    }

                    if (TOMO_TYPE_FBP == _tomoReconParam_Proto_Ex.ReconType)
                    {
                        // Even with separate limits per kind, the body takes the static lockObj,
                        // so an FBP run and an OSEM run never execute doRecon at the same time.
                        // The lambda returns 0 in every case, so the awaited value carries no
                        // outcome.
                        await m_TomoReconTaskManager_FBP.Run(() =>
                        {
                            lock (lockObj)
                            {
                                ReconResult_Proto _reconResult_Proto = new ReconResult_Proto();
                                _reconCore.doRecon(_tomoReconParam_Proto_Ex, ref _reconResult_Proto);
                                NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_ReconResult_Event", "ReconServer",
                                    _reconResult_Proto.ToByteArray());
                            }

                            return 0;
                        });
                    }
                    else if (TOMO_TYPE_OSEM == _tomoReconParam_Proto_Ex.ReconType)
                    {
                        await m_TomoReconTaskManager_OSEM.Run(() =>
                        {
                            lock (lockObj)
                            {
                                ReconResult_Proto _reconResult_Proto = new ReconResult_Proto();
                                _reconCore.doRecon(_tomoReconParam_Proto_Ex, ref _reconResult_Proto);
                                NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_ReconResult_Event", "ReconServer",
                                    _reconResult_Proto.ToByteArray());
                            }

                            return 0;
                        });
                    }
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "CheckIsTomoReconCanReInit", "CheckIsTomoReconCanReInit() catch ex: {0}", ex.ToString());
                //error Back
                SendTomoReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// The payload is decoded as ASCII, so bytes above 127 become question marks. The query
        /// waits on lockObj until any running doRecon returns, and it uses a factory engine rather
        /// than a cached one.
        /// </summary>
        public void QueryReconEngineInfo(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (lockObj)
                {
                    string contentInfo = System.Text.Encoding.ASCII.GetString(busMessage.pData);
                    TomoRecon.ITomoRecon tomoRecon = TomoRecon.TomoReconFactory.getTomoReconInstance();
                    ReconEngineInfo _reconEngineInfo = tomoRecon.GetReconEngineInfo(contentInfo);
                    NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_Query_ReconEngineInfo_Event", "ReconServer",
                        _reconEngineInfo.ToByteArray());
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "QueryReconEngineInfo", "QueryReconEngineInfo() catch ex: {0}", ex.ToString());
                SendTomoReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Takes no lock; every caller holds the dictionary lock around it. An unknown ID is logged
        /// and returns null, and callers then do nothing.
        /// </summary>
        private TomoRecon.ITomoRecon getReconEngineByID(string ReconID)
        {
            TomoRecon.ITomoRecon _reconCore = null;
            if (m_ReconCoreDictionary.ContainsKey(ReconID))
            {
                _reconCore = m_ReconCoreDictionary[ReconID];
            }
            else
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "getReconEngineByID",
                    "TomoRecon m_ReconCoreDictionary is not contain ReconID");
            }
            return _reconCore;
        }

        /// <summary>
        /// Takes only the dictionary lock, so it does not wait for a running doRecon. It acts only
        /// when the ID is cached and the payload is exactly Alg_Stop, and it ignores any other
        /// payload without a log entry.
        /// </summary>
        public void StopReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (m_ReconCoreDictionary)
                {
                    ReconCommand _reconCommand = ReconCommand.Parser.ParseFrom(busMessage.pData);

                    TomoRecon.ITomoRecon tomoRecon = getReconEngineByID(_reconCommand.ReconID);
                    if (tomoRecon != null && "Alg_Stop" == _reconCommand.CommandPayload)
                    {
                        tomoRecon.Stop();
                    }
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "StopReconCalculate", "StopReconCalculate() catch ex: {0}", ex.ToString());
                SendTomoReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Works the same way: it pauses only for a cached ID whose payload is exactly Alg_Pause.
        /// </summary>
        public void PauseReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (m_ReconCoreDictionary)
                {
                    ReconCommand _reconCommand = ReconCommand.Parser.ParseFrom(busMessage.pData);

                    TomoRecon.ITomoRecon tomoRecon = getReconEngineByID(_reconCommand.ReconID);
                    if (tomoRecon != null && "Alg_Pause" == _reconCommand.CommandPayload)
                    {
                        tomoRecon.Pause();
                    }
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "StopReconCalculate", "StopReconCalculate() catch ex: {0}", ex.ToString());
                SendTomoReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Resumes only for a cached ID whose payload is exactly Alg_Continue, under the dictionary
        /// lock.
        /// </summary>
        public void ContinueReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (m_ReconCoreDictionary)
                {
                    ReconCommand _reconCommand = ReconCommand.Parser.ParseFrom(busMessage.pData);

                    TomoRecon.ITomoRecon tomoRecon = getReconEngineByID(_reconCommand.ReconID);
                    if (tomoRecon != null && "Alg_Continue" == _reconCommand.CommandPayload)
                    {
                        tomoRecon.Continue();
                    }
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "StopReconCalculate", "StopReconCalculate() catch ex: {0}", ex.ToString());
                SendTomoReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Sends each of the nine engine status types under its own PH event, with the status
        /// message unchanged as the payload. Any other status type is dropped without a log entry.
        /// </summary>
        public void OnTomoReconStatusChanged(ReconStatus status)
        {
            try
            {
                switch (status.StatusType)
                {
                    case "Alg_Start":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_StartRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Pause":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_PauseRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Continue":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_ContinueRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Stop":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_StopRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Complete":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_Complete_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Error":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_Error_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Progress":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_ReconProcess_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Step":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_ReconStep_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Log":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_ReconLog_Event", "ReconServer", status.ToByteArray());
                        break;
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "StopReconCalculate", "StopReconCalculate() catch ex: {0}", ex.ToString());
                SendTomoReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Encodes the text with the system default code page. Exceptions from the broadcast are
        /// not caught here, so when this runs inside a catch block they leave the calling method.
        /// </summary>
        public void SendTomoReconServerError(string errorMsg)
        {
            NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_PH_ServerError_Event", "ReconServer",
                System.Text.Encoding.Default.GetBytes(errorMsg));
        }
    }
}
