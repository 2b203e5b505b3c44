/*
 * Connects bus messages to the MPH reconstruction engine. InitMPHReconTaskManager has to run
 * before any request, because the check, start and re-init paths use the task manager without
 * testing it for null. InitMPHReconCalculate then points the template ini at the platform config
 * folder, initialises the engine factory and hooks the status callback. A start request parses a
 * protobuf parameter block, reuses or creates an engine keyed by reconstruction ID, and queues a
 * doRecon through the task manager; Stop, Pause and Continue find the same engine by that ID.
 * Status callbacks, results, engine info replies and caught exceptions all leave as broadcasts on
 * the shared bus socket.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using NovelLogManagement;
using Google.Protobuf;

namespace NovelReconManagerBus
{
    /// <summary>
    /// Only one object of this class exists, and callers reach it through Instance. The engine
    /// dictionary holds the state for each reconstruction, while the re-init flag and the task
    /// manager are shared by every request.
    /// </summary>
    public class MPHReconTaskHelper
    {
        /// <summary>
        /// 单实例初使化对象
        /// </summary>
        private static MPHReconTaskHelper _instance = null;
        /// <summary>
        /// 实例化唯一的本类对象
        /// </summary>
        public static MPHReconTaskHelper Instance
        {
            // Double-checked creation: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both saw null from each building an object.
            get
            {
                if (_instance == null)
                {
                    lock (lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new MPHReconTaskHelper();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 采集参考MPH重建收到了重新Init的命令
        /// </summary>
        private bool m_IsMPHReconReceiveReInitCommand = false;

        private string m_errorMsgDef = "Recon_Server_Error";

        /// <summary>
        /// One static lock shared by singleton creation, every doRecon run and engine info queries.
        /// </summary>
        private static readonly object lockObj = new object();

        /// <summary>
        /// 按重建ID缓存的MPH重建引擎
        /// </summary>
        public Dictionary<string, MPHRecon.IMPHRecon> m_ReconCoreDictionary = new Dictionary<string, MPHRecon.IMPHRecon>();

        /// <summary>
        /// Stays null until InitMPHReconTaskManager runs. CheckIsAppendMaxCount,
        /// StartMPHReconCalculate and the re-init check all dereference it without a null test.
        /// </summary>
        private MPHReconTaskManager m_MPHReconTaskManager = null;

        /// <summary>
        /// Stays 1 until InitMPHReconTaskManager replaces it with the value that call also hands to
        /// the task manager as TaskMaxRunNum.
        /// </summary>
        private int m_MaxTaskNum = 1;
        public int MaxTaskNum
        {
            get { return m_MaxTaskNum; }
        }

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private MPHReconTaskHelper() { }

        /// <summary>
        /// Each call builds a new manager and drops the reference to the previous one. The caller
        /// supplies only the run limit; the cancel and threading options are fixed here.
        /// </summary>
        public void InitMPHReconTaskManager(int maxTaskNum)
        {
            m_MaxTaskNum = maxTaskNum;
            m_MPHReconTaskManager = new MPHReconTaskManager()
            {
                AutoCancelPreviousTask = false,
                UseSingleThread = true,
                TaskMaxRunNum = maxTaskNum
            };
        }

        /// <summary>
        /// Called at setup and again by CheckIsMPHReconCanReInit after a re-init command. A missing
        /// config folder only logs and returns. A failed ini rewrite skips factory init. Any
        /// exception is logged and also broadcast as a server error. The engine obtained here is
        /// used only to register OnMPHReconStatusChanged and is not put in the dictionary.
        /// </summary>
        public void InitMPHReconCalculate()
        {
            MPHRecon.IMPHRecon mphRecon;
            try
            {
                NovelLog.SetConfig();
                NovelLog.WriteLog(Log4NetLevel.DEBUG, "NovelReconServer", "InitMPHReconCalculate", "Get in InitMPHReconCalculate()");

                NovelMedicalPlatformConfigNS.NovelMPHStandardizationHelper mphConfigHelper =
                    new NovelMedicalPlatformConfigNS.NovelMPHStandardizationHelper();
                string cfgfilePath = mphConfigHelper.GetMPHConfigPath();
                // Returns before the template is touched, and no server error is broadcast for
                // this case.
                if (!Directory.Exists(cfgfilePath))
                {
                    NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "InitMPHReconCalculate", "cfgfilePath is not Exists {0}", cfgfilePath);
                    return;
                }
                NovelLog.WriteLog(Log4NetLevel.DEBUG, "NovelReconServer", "InitMPHReconCalculate", "cfgfilePath is: {0}", cfgfilePath);

                // The template path comes from the application base directory. With a base of
                // C:\App\Bin\, the first cut removes the trailing separator (C:\App\Bin) and the
                // second removes the last folder (C:\App). The result is
                // C:\App\Config\Algorithm\Templates\Recon\MPHConfig_Template.ini.
                string mphConfigTemplateFile = AppDomain.CurrentDomain.BaseDirectory;
                mphConfigTemplateFile = mphConfigTemplateFile.Substring(0, mphConfigTemplateFile.LastIndexOf(Path.DirectorySeparatorChar));
                mphConfigTemplateFile = mphConfigTemplateFile.Substring(0, mphConfigTemplateFile.LastIndexOf(Path.DirectorySeparatorChar));
                mphConfigTemplateFile += "\\Config\\Algorithm\\Templates\\Recon\\MPHConfig_Template.ini";

                // The factory reads the template only after the template names the current config
                // folder. If the rewrite fails, init is not called at all.
                if (SetNewCaPathToIniFile(cfgfilePath, mphConfigTemplateFile))
                {
                    MPHRecon.MPHReconFactory.init(mphConfigTemplateFile);
                    NovelLog.WriteLog(Log4NetLevel.DEBUG, "NovelReconServer", "InitMPHReconCalculate", "aft init()");

                    mphRecon = MPHRecon.MPHReconFactory.getMPHReconInstance();
                    // Engine status events arrive at OnMPHReconStatusChanged and are rebroadcast
                    // from there.
                    mphRecon.registMessageCallback(OnMPHReconStatusChanged);

                    NovelLog.WriteLog(Log4NetLevel.DEBUG, "NovelReconServer", "InitMPHReconCalculate", "aft registMessageCallback()");
                }
                else
                {
                    NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "InitMPHReconCalculate",
                        "SetNewCaPathToIniFile failed, InitMPHReconCalculate error");
                }
            }
            catch (System.Exception ex)
            {
                // Unlike the missing-folder path, this path also broadcasts the full exception
                // text.
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "InitMPHReconCalculate", "InitMPHReconCalculate() catch ex: {0}", ex.ToString());
                //error Back
                SendMPHReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Rewrites the template ini in place. Each non-empty line that starts with MPHConfigFolder
        /// is replaced by "MPHConfigFolder = " plus the folder; for example, MPHConfigFolder=old
        /// becomes MPHConfigFolder = D:\Cfg. Every other line is kept, and the file is written back
        /// in the default encoding it was read with. Returns false when the folder is empty or
        /// missing, or when reading or writing throws; that exception is swallowed without a log
        /// entry. A template with no such line is written back unchanged and still returns true.
        /// </summary>
        private bool SetNewCaPathToIniFile(string cfgfilePath, string mphConfigTemplateFile)
        {
            bool isSuccess = true;
            try
            {
                if (!string.IsNullOrEmpty(cfgfilePath) && Directory.Exists(cfgfilePath))
                {
                    string[] tContents = File.ReadAllLines(mphConfigTemplateFile, Encoding.Default);

                    for (int i = 0; i < tContents.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(tContents[i]))
                        {
                            // This is a case-sensitive prefix test, so a line with leading spaces
                            // or a prefix such as a comment mark is left alone.
                            if (tContents[i].StartsWith("MPHConfigFolder"))
                            {
                                tContents[i] = "MPHConfigFolder = " + cfgfilePath;
                            }
                        }
                    }

                    File.WriteAllLines(mphConfigTemplateFile, tContents, Encoding.Default);
                }
                else
                {
                    isSuccess = false;
                    NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "SetNewCaPathToIniFile", "cfgfilePath is not exist: " + cfgfilePath);
                }
            }
            catch (System.Exception)
            {
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Only raises the flag; CheckIsMPHReconCanReInit does the re-init later, once the task
        /// manager allows it. Several calls before then still lead to a single re-init.
        /// </summary>
        public void ReInitMPHRecon()
        {
            m_IsMPHReconReceiveReInitCommand = true;
        }

        public void UnInitializeMPHReconCalculate()
        {
        }

        /// <summary>
        /// Timer Elapsed handler. The flag is tested first, so the task manager is not queried
        /// while no re-init is pending. If the manager is not ready, the flag stays set and the
        /// next tick tries again. InitMPHReconCalculate catches its own failures, so the flag is
        /// cleared even when that init only logged an error.
        /// </summary>
        public void CheckIsMPHReconCanReInit(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (m_IsMPHReconReceiveReInitCommand && m_MPHReconTaskManager.CheckIsCanReInit())
                {
                    UnInitializeMPHReconCalculate();
                    InitMPHReconCalculate();
                    m_IsMPHReconReceiveReInitCommand = false;
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "CheckIsMPHReconCanReInit",
                    "CheckIsMPHReconCanReInit() catch ex: {0}", ex.ToString());
                //error Back
                SendMPHReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Delegates to the task manager, so it throws NullReferenceException if
        /// InitMPHReconTaskManager has not run.
        /// </summary>
        public bool CheckIsAppendMaxCount()
        {
            return m_MPHReconTaskManager.CheckIsAppendMaxCount();
        }

        /// <summary>
        /// As an async void method it returns to the caller at the first await, and the caller
        /// cannot observe completion. Failures that reach the catch show up only as a log entry and
        /// a ServerError broadcast.
        /// </summary>
        public async void StartMPHReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                MPHRecon.IMPHRecon _reconCore = null;

                // Malformed bytes make ParseFrom throw; the catch below logs this and broadcasts
                // it as a server error.
                MPHReconParam_Proto_Ex _mPHReconParam_Proto_Ex = MPHReconParam_Proto_Ex.Parser.ParseFrom(busMessage.pData);
                if (_mPHReconParam_Proto_Ex != null)
                {
                    // The engine is reused if the reconstruction ID has been seen before. Entries
                    // are never removed, so the dictionary grows with each new ID. The dictionary
                    // is its own lock, so a command never waits for a running doRecon.
                    lock (m_ReconCoreDictionary)
                    {
                        if (m_ReconCoreDictionary.ContainsKey(_mPHReconParam_Proto_Ex.ReconID))
                        {
                            _reconCore = m_ReconCoreDictionary[_mPHReconParam_Proto_Ex.ReconID];
                        }
                        else
                        {
                            _reconCore = MPHRecon.MPHReconFactory.getMPHReconInstance();
                            m_ReconCoreDictionary.Add(_mPHReconParam_Proto_Ex.ReconID, _reconCore);
                        }
                    }
                    // The task manager's TaskMaxRunNum limits how many jobs it takes. The body
                    // still takes the static lockObj, so no two doRecon calls of this class
                    // overlap, and each also waits for any engine info query in progress.
                    await m_MPHReconTaskManager.Run(() =>
                    {
                        lock (lockObj)
                        {
                            ReconResult_Proto _reconResult_Proto = new ReconResult_Proto();
                            // A new result object is made for each run, and the engine fills it
                            // through the ref parameter.
                            _reconCore.doRecon(_mPHReconParam_Proto_Ex, ref _reconResult_Proto);
                            // The result is broadcast whatever doRecon returns. The task itself
                            // always yields 0.
                            NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_ReconResult_Event", "ReconServer",
                                _reconResult_Proto.ToByteArray());
                        }

                        return 0;
                    });
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "StartMPHReconCalculate",
                    "StartMPHReconCalculate() catch ex: {0}", ex.ToString());
                SendMPHReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// The payload is decoded as ASCII, so each byte above 127 reaches the engine as a question
        /// mark. The query holds lockObj, so it waits until any running doRecon returns. Its engine
        /// comes from the factory, not the dictionary, so it is not tied to a reconstruction ID.
        /// </summary>
        public void QueryReconEngineInfo(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (lockObj)
                {
                    string contentInfo = System.Text.Encoding.ASCII.GetString(busMessage.pData);
                    MPHRecon.IMPHRecon mphRecon = MPHRecon.MPHReconFactory.getMPHReconInstance();
                    ReconEngineInfo _reconEngineInfo = mphRecon.GetReconEngineInfo(contentInfo);
                    NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_Query_ReconEngineInfo_Event", "ReconServer",
                        _reconEngineInfo.ToByteArray());
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "QueryReconEngineInfo",
                    "QueryReconEngineInfo() catch ex: {0}", ex.ToString());
                SendMPHReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Takes no lock itself; each caller holds the dictionary lock around it. An unknown ID is
        /// logged and yields null, which callers treat as nothing to do.
        /// </summary>
        private MPHRecon.IMPHRecon getReconEngineByID(string ReconID)
        {
            MPHRecon.IMPHRecon _reconCore = null;
            if (m_ReconCoreDictionary.ContainsKey(ReconID))
            {
                _reconCore = m_ReconCoreDictionary[ReconID];
            }
            else
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "getReconEngineByID",
                    "m_ReconCoreDictionary is not contain ReconID");
            }
            return _reconCore;
        }

        /// <summary>
        /// Holds the dictionary lock rather than lockObj, so it does not wait for a running
        /// doRecon. It acts only when the ID is cached and the payload is exactly Alg_Stop; any
        /// other payload is ignored without a log entry. Malformed bytes throw while parsing and
        /// end up as a server error broadcast.
        /// </summary>
        public void StopReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (m_ReconCoreDictionary)
                {
                    ReconCommand _reconCommand = ReconCommand.Parser.ParseFrom(busMessage.pData);

                    MPHRecon.IMPHRecon mphRecon = getReconEngineByID(_reconCommand.ReconID);
                    if (mphRecon != null && "Alg_Stop" == _reconCommand.CommandPayload)
                    {
                        mphRecon.Stop();
                    }
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "PauseReconCalculate",
                    "PauseReconCalculate() catch ex: {0}", ex.ToString());
                SendMPHReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Works like StopReconCalculate. It is ignored unless the ID is cached and the payload is
        /// exactly Alg_Pause, and a running doRecon does not block it.
        /// </summary>
        public void PauseReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (m_ReconCoreDictionary)
                {
                    ReconCommand _reconCommand = ReconCommand.Parser.ParseFrom(busMessage.pData);

                    MPHRecon.IMPHRecon mphRecon = getReconEngineByID(_reconCommand.ReconID);
                    if (mphRecon != null && "Alg_Pause" == _reconCommand.CommandPayload)
                    {
                        mphRecon.Pause();
                    }
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "PauseReconCalculate",
                    "PauseReconCalculate() catch ex: {0}", ex.ToString());
                SendMPHReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// The counterpart of PauseReconCalculate. It acts only for a cached ID with the payload
        /// exactly Alg_Continue, and it likewise takes only the dictionary lock.
        /// </summary>
        public void ContinueReconCalculate(NovelBusInterface.BusMessage busMessage)
        {
            try
            {
                lock (m_ReconCoreDictionary)
                {
                    ReconCommand _reconCommand = ReconCommand.Parser.ParseFrom(busMessage.pData);

                    MPHRecon.IMPHRecon mphRecon = getReconEngineByID(_reconCommand.ReconID);
                    if (mphRecon != null && "Alg_Continue" == _reconCommand.CommandPayload)
                    {
                        mphRecon.Continue();
                    }
                }
            }
            catch (System.Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "ContinueReconCalculate",
                    "ContinueReconCalculate() catch ex: {0}", ex.ToString());
                SendMPHReconServerError(ex.ToString());
            }
        }

        /// <summary>
        /// Maps each engine status type to its own bus event and forwards the status message
        /// unchanged as the payload. A status type outside the nine listed falls through the switch
        /// and is dropped without a log entry. No lock is taken here.
        /// </summary>
        public void OnMPHReconStatusChanged(ReconStatus status)
        {
            try
            {
                switch (status.StatusType)
                {
                    case "Alg_Start":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_StartRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Pause":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_PauseRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Continue":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_ContinueRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Stop":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_StopRecon_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Complete":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_Complete_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Error":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_Error_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Progress":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_ReconProcess_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Step":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_ReconStep_Event", "ReconServer", status.ToByteArray());
                        break;
                    case "Alg_Log":
                        NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_ReconLog_Event", "ReconServer", status.ToByteArray());
                        break;
                }
            }
            catch (System.Exception exception)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelReconServer", "OnMPHReconStatusChanged", "OnMPHReconStatusChanged() catch ex: {0}", exception.ToString());
                SendMPHReconServerError(exception.ToString());
            }
        }

        /// <summary>
        /// Encodes the text with the system default code page. The broadcast is not wrapped in a
        /// try, so if it throws while called from a catch block, the exception leaves that method.
        /// </summary>
        public void SendMPHReconServerError(string errorMsg)
        {
            NovelReconManager.Singleton.m_novelBusNodeSocket.BroadcastMessage("ReconServer_MPH_ServerError_Event", "ReconServer", System.Text.Encoding.Default.GetBytes(errorMsg));
        }
    }
}
