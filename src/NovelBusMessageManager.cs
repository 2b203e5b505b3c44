/*
 * Receives bus messages for two reconstruction engines, MPH and Tomo, and routes each command by
 * its message ID string to MPHReconTaskHelper or TomoReconTaskHelper. At construction, Init
 * collects the message keys declared by attributes in the executing assembly. OnRegistResult later
 * subscribes the bus node to the keys held at that moment. UpdateInvoke binds an object's handler
 * methods to those keys, and OnReceiveMessage calls them after its built-in routing. Start
 * commands that arrive while a helper reports it is at its task limit wait in FIFO lists, and
 * 5-second timers start waiting tasks as capacity frees up; two 30-second timers run each helper's
 * reinit check. The class also rewrites an ini file of reconstruction parameters and writes ushort
 * scan data to a raw file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using NovelBusInterface;
using System.IO;
using System.Timers;
using NovelReconManagerBus.Core;
using Google.Protobuf;
using Novel.CommonUtil;
using Dicom;
using System.IO.Ports;

namespace NovelReconManagerBus
{
    /// <summary>
    /// State here is touched both by bus callbacks and by System.Timers.Timer ticks, which run on
    /// thread-pool threads. The three waiting lists are guarded by locking on each list itself, and
    /// messageAction is a ConcurrentDictionary.
    /// </summary>
    public class NovelBusMessageManager : INovelBusNodeNotify
    {
        /// <summary>
        /// Created when the type is first used, so the constructor's reflection scan and timer
        /// start-up run at that point.
        /// </summary>
        private static NovelBusMessageManager singleton = new NovelBusMessageManager();
        public static NovelBusMessageManager Singleton
        {
            get
            {
                return singleton;
            }
        }

        /// <summary>
        /// Set only by a successful OnRegistResult and null until then.
        /// </summary>
        private INovelBusNode busNode = null;

        /// <summary>
        /// Maps each message key to the handler called after built-in routing. Init fills it with
        /// keys and null values, and UpdateInvoke replaces the nulls with delegates or adds new
        /// keys.
        /// </summary>
        private ConcurrentDictionary<string, ReceiveMessageDelegate> messageAction;
        #region PGM名称
        private string IMAGE_DATA_FOR_RECON = "ScanDataForRecon.dat";
        private string RECON_CONFIG_NAME = "MPHRecon.ini";
        #endregion

        /// <summary>
        /// The two task timers tick every 5 s to drain the waiting lists; the two reinit timers
        /// tick every 30 s and call into the helpers.
        /// </summary>
        private System.Timers.Timer m_MPHReconTaskMaxTimer = null;
        private System.Timers.Timer m_MPHReconIsReInitTimer = null;
        private System.Timers.Timer m_TomoReconTaskMaxTimer = null;
        private System.Timers.Timer m_TomoReconIsReInitTimer = null;

        /// <summary>
        /// Snapshot of the subscribed keys, taken in OnRegistResult; keys bound after that are not
        /// in it.
        /// </summary>
        private List<string> listMessageIDs = new List<string>();

        /// <summary>
        /// While true, the MPH tick leaves waiting start commands in their list even when the
        /// helper has capacity; ReInitMPHReconAlg sets it.
        /// </summary>
        private bool m_bIsReInitMPHReconAlg = false;
        /// <summary>
        /// Same gate for Tomo, applied to both the FBP and the OSEM list.
        /// </summary>
        private bool m_bIsReInitTomoReconAlg = false;
        /// <summary>
        /// MPH start commands waiting for capacity, oldest first; the list object doubles as its
        /// own lock.
        /// </summary>
        private List<BusMessage> _MPHReconMessageList = new List<BusMessage>();
        /// <summary>
        /// FBP and OSEM start commands wait in separate lists, each its own lock, so a full FBP
        /// limit does not hold back OSEM starts when only OSEM has capacity.
        /// </summary>
        private List<BusMessage> _TomoReconMessageList_FBP = new List<BusMessage>();
        private List<BusMessage> _TomoReconMessageList_OSEM = new List<BusMessage>();

        /// <summary>
        /// Init must run first, because it builds messageAction and the queue timers before the
        /// reinit timers start. The constructor is public, so any further instance gets its own
        /// lists and four timers, separate from Singleton.
        /// </summary>
        public NovelBusMessageManager() { Init(); AutoCheckIsMPHReconReinit(); AutoCheckIsTomoReconReinit(); }

        /// <summary>
        /// 初始化方法的新方法
        /// </summary>
        public void Init(Assembly assembly = null, bool createInstance = false)
        {
            // Each call creates a fresh dictionary, so handlers bound earlier by UpdateInvoke are
            // dropped and must be bound again after a repeat Init.
            messageAction = new ConcurrentDictionary<string, ReceiveMessageDelegate>();
            if (assembly == null)
            {
                // By default the scan covers the assembly this class is compiled into.
                assembly = Assembly.GetExecutingAssembly();
            }
            // Only types marked with MessageTypeAttribute are scanned. GetTypes can throw
            // ReflectionTypeLoadException when a type in the assembly fails to load.
            var types = assembly.GetTypes().Where(type => type.GetCustomAttributes<MessageTypeAttribute>().Count() > 0);
            // Returning here also skips creating the two queue timers at the end of this method.
            if (types == null || types.Count() == 0) return;
            foreach (var type in types)
            {
                // GetMethods without arguments lists public methods only, so a non-public method
                // carrying MessageKeyAttribute contributes no key.
                var methods = type.GetMethods().Where(method => method.GetCustomAttributes<MessageKeyAttribute>() != null && method.GetCustomAttributes<MessageKeyAttribute>().Count() > 0);
                foreach (var method in methods)
                {
                    var attrs = method.GetCustomAttributes<MessageKeyAttribute>();
                    foreach (var attr in attrs)
                    {
                        // A key whose attribute is disabled is not added, so it is not subscribed
                        // at registration.
                        if (attr.Enabled)
                        {
                            // TryAdd keeps the first entry for a duplicate key. The null value
                            // means no handler runs for this key until UpdateInvoke binds one.
                            messageAction.TryAdd(attr.Key, null);
                        }
                    }
                }
                
            }

            // 初始化MPH重建队列
            AutoRunTheWaitingTaskInMPHReconList();
            // 初始化Tomo重建队列
            AutoRunTheWaitingTaskInTomoReconList();
        }

        private void ReInitMPHReconAlg()
        {
            m_bIsReInitMPHReconAlg = true;
        }

        /// <summary>
        /// 重置初始化言和重建算法
        /// </summary>
        private void ReInitTomoReconAlg()
        {
            m_bIsReInitTomoReconAlg = true;
        }

        /// <summary>
        /// MPH 自动启动后续言和重建循环队列
        /// </summary>
        private void AutoRunTheWaitingTaskInMPHReconList()
        {
            // Ticks arrive on thread-pool threads, so the handler shares the waiting list with the
            // bus callback, which is why both sides lock it.
            m_MPHReconTaskMaxTimer = new System.Timers.Timer();
            m_MPHReconTaskMaxTimer.Enabled = true;
            m_MPHReconTaskMaxTimer.Interval = 5000;
            m_MPHReconTaskMaxTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckIsMPHReconCanStartTask);
        }

        /// <summary>
        /// Starts at most one waiting MPH task per tick, always the oldest, and only when the
        /// helper is below its limit and no reinit is pending. Example: with three waiting commands
        /// and capacity free throughout, the list empties over three ticks, about 15 s.
        /// </summary>
        private void CheckIsMPHReconCanStartTask(object source, System.Timers.ElapsedEventArgs e)
        {
            // The list is its own lock: the bus thread adds to it, and ticks may overlap.
            lock (_MPHReconMessageList)
            {
                if (0 < _MPHReconMessageList.Count)
                {
                    if (MPHReconTaskHelper.Instance.CheckIsAppendMaxCount() == false && m_bIsReInitMPHReconAlg == false)
                    {
                        // The start comes before RemoveAt, so if StartMPHReconCalculate throws,
                        // the command stays at the head of the list and is tried again on the next
                        // tick.
                        MPHReconTaskHelper.Instance.StartMPHReconCalculate(_MPHReconMessageList[0]);
                        //删除已经执行的任务
                        _MPHReconMessageList.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// 自动检查隔一段时间进行MPH poa工作线程重置。
        /// </summary>
        private void AutoCheckIsMPHReconReinit()
        {
            // Every 30 s the helper's own CheckIsMPHReconCanReInit runs; this class only supplies
            // the schedule.
            m_MPHReconIsReInitTimer = new System.Timers.Timer();
            m_MPHReconIsReInitTimer.Enabled = true;
            m_MPHReconIsReInitTimer.Interval = 30000;
            m_MPHReconIsReInitTimer.Elapsed += new System.Timers.ElapsedEventHandler(MPHReconTaskHelper.Instance.CheckIsMPHReconCanReInit);
        }

        /// <summary>
        /// Tomo 自动启动后续言和重建循环队列
        /// </summary>
        private void AutoRunTheWaitingTaskInTomoReconList()
        {
            m_TomoReconTaskMaxTimer = new System.Timers.Timer();
            m_TomoReconTaskMaxTimer.Enabled = true;
            m_TomoReconTaskMaxTimer.Interval = 5000;
            m_TomoReconTaskMaxTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckIsTomoReconCanStartTask);
        }


        /// <summary>
        /// Drains the FBP and OSEM lists independently, so one tick can start up to two Tomo tasks,
        /// one of each type, each under the same limit-and-reinit rule as the MPH tick. The two
        /// locks are taken one after the other, never nested.
        /// </summary>
        private void CheckIsTomoReconCanStartTask(object source, System.Timers.ElapsedEventArgs e)
        {
            lock (_TomoReconMessageList_FBP)
            {
                if (0 < _TomoReconMessageList_FBP.Count)
                {
                    if (TomoReconTaskHelper.Instance.CheckIsAppendMaxCount(TomoReconType.Tomo_FBP) == false && m_bIsReInitTomoReconAlg == false)
                    {
                        TomoReconTaskHelper.Instance.StartTomoReconCalculate(_TomoReconMessageList_FBP[0]);
                        //删除已经执行的任务
                        _TomoReconMessageList_FBP.RemoveAt(0);
                    }
                }
            }

            lock (_TomoReconMessageList_OSEM)
            {
                if (0 < _TomoReconMessageList_OSEM.Count)
                {
                    if (TomoReconTaskHelper.Instance.CheckIsAppendMaxCount(TomoReconType.Tomo_OSEM) == false && m_bIsReInitTomoReconAlg == false)
                    {
                        TomoReconTaskHelper.Instance.StartTomoReconCalculate(_TomoReconMessageList_OSEM[0]);
                        //删除已经执行的任务
                        _TomoReconMessageList_OSEM.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// 自动检查隔一段时间进行Tomo 重建工作线程重置。
        /// </summary>
        private void AutoCheckIsTomoReconReinit()
        {
            m_TomoReconIsReInitTimer = new System.Timers.Timer();
            m_TomoReconIsReInitTimer.Enabled = true;
            m_TomoReconIsReInitTimer.Interval = 30000;
            // Runs the helper's reinit check every 30 s on a thread-pool thread.
            m_TomoReconIsReInitTimer.Elapsed += new System.Timers.ElapsedEventHandler(TomoReconTaskHelper.Instance.CheckIsTomoReconCanReInit);
        }
        //主消息处理
        public void OnReceiveMessage(INovelBusNode busNode, BusMessage busMessage)
        {
            // Routing runs in three independent stages: the MPH chain, the Tomo chain, then any
            // bound handler for the ID. An ID matched by a chain therefore still reaches its bound
            // handler. IDs are compared exactly and case-sensitively, and a null busMessage throws
            // here.
            string sMessageID = busMessage.sMessageID;
            #region MPH Recon
            // Reinit goes straight to the helper. Commands already waiting in _MPHReconMessageList
            // are kept.
            if ("ReconServer_MPH_InitRecon_Command" == sMessageID)
            {
                //重启中和工作线程
                MPHReconTaskHelper.Instance.ReInitMPHRecon();
            }
            //开始重建计算
            else if ("ReconServer_MPH_StartRecon_Command" == sMessageID)
            {
                // At the limit, the command waits for a timer tick. Otherwise it starts at once,
                // ahead of any commands already waiting in the list.
                if (MPHReconTaskHelper.Instance.CheckIsAppendMaxCount() == true)
                {
                    lock (_MPHReconMessageList)
                    {
                        _MPHReconMessageList.Add(busMessage);
                    }
                }
                else
                {
                    MPHReconTaskHelper.Instance.StartMPHReconCalculate(busMessage);
                }
            }
            //终止
            else if ("ReconServer_MPH_StopRecon_Command" == sMessageID)
            {
                // Stop, continue, pause and query pass the whole message on; this class does not
                // look into its payload for them.
                MPHReconTaskHelper.Instance.StopReconCalculate(busMessage);
            }
            //继续
            else if ("ReconServer_MPH_ContinueRecon_Command" == sMessageID)
            {
                MPHReconTaskHelper.Instance.ContinueReconCalculate(busMessage);
            }
            //暂停
            else if ("ReconServer_MPH_PauseRecon_Command" == sMessageID)
            {
                MPHReconTaskHelper.Instance.PauseReconCalculate(busMessage);
            }
            //查询重建引擎参数
            else if ("ReconServer_MPH_Query_ReconEngineInfo_Command" == sMessageID)
            {
                MPHReconTaskHelper.Instance.QueryReconEngineInfo(busMessage);
            }
            #endregion

            #region Tomo Recon
            //重置初始化
            if ("ReconServer_PH_InitRecon_Command" == sMessageID)
            {
                //重启中和工作线程
                TomoReconTaskHelper.Instance.ReInitTomoRecon();
            }
            else if ("ReconServer_PH_StartRecon_Command" == sMessageID)
            {
                // ParseFrom throws InvalidProtocolBufferException on a malformed payload. Nothing
                // here catches it, so the exception leaves OnReceiveMessage and the bound handler
                // for this ID is not called.
                TomoReconParam_Proto_Ex protoParam = TomoReconParam_Proto_Ex.Parser.ParseFrom(busMessage.pData);
                if (protoParam != null)
                {
                    // Only FBP and OSEM are handled; any other ReconType is neither started nor
                    // queued.
                    if (TomoReconTaskHelper.TOMO_TYPE_FBP == protoParam.ReconType)
                    {
                        // Each type has its own limit check and its own waiting list.
                        if (TomoReconTaskHelper.Instance.CheckIsAppendMaxCount(TomoReconType.Tomo_FBP) == true)
                        {
                            lock (_TomoReconMessageList_FBP)
                            {
                                _TomoReconMessageList_FBP.Add(busMessage);
                            }
                        }
                        else
                        {
                            TomoReconTaskHelper.Instance.StartTomoReconCalculate(busMessage);
                        }
                    }
                    else if (TomoReconTaskHelper.TOMO_TYPE_OSEM == protoParam.ReconType)
                    {
                        if (TomoReconTaskHelper.Instance.CheckIsAppendMaxCount(TomoReconType.Tomo_OSEM) == true)
                        {
                            lock (_TomoReconMessageList_OSEM)
                            {
                                _TomoReconMessageList_OSEM.Add(busMessage);
                            }
                        }
                        else
                        {
                            TomoReconTaskHelper.Instance.StartTomoReconCalculate(busMessage);
                        }
                    }
                }
            }
            //终止
            else if ("ReconServer_PH_StopRecon_Command" == sMessageID)
            {
                TomoReconTaskHelper.Instance.StopReconCalculate(busMessage);
            }
            else if ("ReconServer_PH_ContinueRecon_Command" == sMessageID)
            {
                TomoReconTaskHelper.Instance.ContinueReconCalculate(busMessage);
            }
            //暂停
            else if ("ReconServer_PH_PauseRecon_Command" == sMessageID)
            {
                TomoReconTaskHelper.Instance.PauseReconCalculate(busMessage);
            }
            //查询重建引擎参数
            else if ("ReconServer_PH_Query_ReconEngineInfo_Command" == sMessageID)
            {
                TomoReconTaskHelper.Instance.QueryReconEngineInfo(busMessage);
            }
            #endregion

            // Keys registered by Init hold null until UpdateInvoke binds them, and the null check
            // skips those.
            ReceiveMessageDelegate boundHandler;
            if (messageAction.TryGetValue(sMessageID, out boundHandler) && boundHandler != null)
            {
                boundHandler(busNode, busMessage);
            }
        }

        /// <summary>
        /// Rewrites known "key = value" lines of an existing ini file in place. Lines without a
        /// matching branch are kept verbatim. The result is false when a parameter section is null
        /// or reading or writing the file throws.
        /// </summary>
        private bool SetConfigParamToCfgFile(string configFilePath, NovelReconParmInfo _InputReconParm, 
            string reconOutPutPath, string convertResFile)
        {
            // bRes stays true when the file is missing, because that case only logs. A true result
            // therefore does not prove the file was written.
            bool bRes = true;
            try
            {
                if (_InputReconParm == null || _InputReconParm.ConfigInfo == null || _InputReconParm.PatientInfo == null
                    || _InputReconParm.ScaInfo == null || _InputReconParm.AtteInfo == null
                    || _InputReconParm.AcqInfo == null)
                {
                    Console.WriteLine("Error: SetConfigParamToCfgFile() NovelReconParmInfo为空");
                    return false;
                }

                if (File.Exists(configFilePath))
                {
                    // The whole file is held in memory and written back with the same
                    // system-default encoding. Lines are replaced one for one, so the line count
                    // does not change.
                    string[] lines = File.ReadAllLines(configFilePath, Encoding.Default);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Empty lines are skipped. A line with leading spaces before its key
                        // matches no prefix and is kept as is.
                        if (!string.IsNullOrEmpty(lines[i]))
                        {
                            // Matching is by prefix and the first matching branch wins, so a
                            // "ScatterFilename" line, which also starts with "Scatter", is kept out
                            // of the Scatter branch.
                            if (lines[i].StartsWith("ReconType"))
                            {
                                // A ReconType value not listed below leaves the file's line
                                // unchanged.
                                if (_InputReconParm.ConfigInfo.SReconType == ReconType.STATIC)
                                {
                                    lines[i] = "ReconType = " + "STATIC";
                                }
                                else if (_InputReconParm.ConfigInfo.SReconType == ReconType.STATIC_AC)
                                {
                                    lines[i] = "ReconType = " + "STATIC_AC";
                                }
                                else if (_InputReconParm.ConfigInfo.SReconType == ReconType.STATIC_FAST)
                                {
                                    lines[i] = "ReconType = " + "STATIC_FAST";
                                }
                                else if (_InputReconParm.ConfigInfo.SReconType == ReconType.Tomo)
                                {
                                    lines[i] = "ReconType = " + "Tomo";
                                }
                                else if (_InputReconParm.ConfigInfo.SReconType == ReconType.DYNAMIC)
                                {
                                    lines[i] = "ReconType = " + "DYNAMIC";
                                }
                                else if (_InputReconParm.ConfigInfo.SReconType == ReconType.DYNAMIC_AC)
                                {
                                    lines[i] = "ReconType = " + "DYNAMIC_AC";
                                }
                                else if (_InputReconParm.ConfigInfo.SReconType == ReconType.GATED)
                                {
                                    lines[i] = "ReconType = " + "GATED";
                                }
                                else if (_InputReconParm.ConfigInfo.SReconType == ReconType.GATED_AC)
                                {
                                    lines[i] = "ReconType = " + "GATED_AC";
                                }
                            }
                            else if (lines[i].StartsWith("NumberOfIteration") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.NNumberOfIteration.ToString()))
                            {
                                lines[i] = "NumberOfIteration = " + _InputReconParm.ConfigInfo.NNumberOfIteration.ToString();
                            }
                            else if (lines[i].StartsWith("NumberOfSubset") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.NNumberOfSubset.ToString()))
                            {
                                lines[i] = "NumberOfSubset = " + _InputReconParm.ConfigInfo.NNumberOfSubset.ToString();
                            }
                            else if (lines[i].StartsWith("IsFilter") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.BIsFilter.ToString()))
                            {
                                lines[i] = "IsFilter = " + _InputReconParm.ConfigInfo.BIsFilter.ToString();
                            }
                            else if (lines[i].StartsWith("FilterOrder") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.NFilterOrder.ToString()))
                            {
                                lines[i] = "FilterOrder = " + _InputReconParm.ConfigInfo.NFilterOrder.ToString();
                            }
                            else if (lines[i].StartsWith("FilterCutOffFrequency") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.FFilterCutOffFrequency.ToString("r")))
                            {
                                // The "r" format writes enough digits for the text to parse back
                                // to the same floating value.
                                lines[i] = "FilterCutOffFrequency = " + _InputReconParm.ConfigInfo.FFilterCutOffFrequency.ToString("r");
                            }
                            else if (lines[i].StartsWith("OMP_NUM_THREADS") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.NOMPNUMTHREADS.ToString()))
                            {
                                lines[i] = "OMP_NUM_THREADS = " + _InputReconParm.ConfigInfo.NOMPNUMTHREADS.ToString();
                            }
                            else if (lines[i].StartsWith("nView") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NView.ToString()))
                            {
                                lines[i] = "nView = " + _InputReconParm.AcqInfo.NView.ToString();
                            }
                            else if (lines[i].StartsWith("AcqTime_MS") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NAcqTimeMS.ToString()))
                            {
                                lines[i] = "AcqTime_MS = " + _InputReconParm.AcqInfo.NAcqTimeMS.ToString();
                            }
                            else if (lines[i].StartsWith("nTimeSlice") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NTimeSlices.ToString()))
                            {
                                lines[i] = "nTimeSlice = " + _InputReconParm.AcqInfo.NTimeSlices.ToString();
                            }
                            else if (lines[i].StartsWith("nTimeSlice") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NTimeSlices.ToString()))
                            {
                                lines[i] = "nTimeSlice = " + _InputReconParm.AcqInfo.NTimeSlices.ToString();
                            }
                            else if (lines[i].StartsWith("TimeSlices") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NTimeSliceNum.ToString()))
                            {
                                lines[i] = "TimeSlices = " + _InputReconParm.AcqInfo.NTimeSliceNum.ToString();
                            }
                            else if (lines[i].StartsWith("ImagesizeX") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NImagesizeX.ToString()))
                            {
                                lines[i] = "ImagesizeX = " + _InputReconParm.AcqInfo.NImagesizeX.ToString();
                            }
                            else if (lines[i].StartsWith("ImagesizeZ") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NImagesizeZ.ToString()))
                            {
                                lines[i] = "ImagesizeZ = " + _InputReconParm.AcqInfo.NImagesizeZ.ToString();
                            }
                            else if (lines[i].StartsWith("PixelSizeX") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.DPixelSizeX.ToString()))
                            {
                                lines[i] = "PixelSizeX = " + _InputReconParm.AcqInfo.DPixelSizeX.ToString("r");
                            }
                            else if (lines[i].StartsWith("PixelSizeZ") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.DPixelSizeZ.ToString("r")))
                            {
                                lines[i] = "PixelSizeZ = " + _InputReconParm.AcqInfo.DPixelSizeZ.ToString("r");
                            }
                            else if (lines[i].StartsWith("InputPrjOffset") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.NInputPrjOffset.ToString()))
                            {
                                lines[i] = "InputPrjOffset = " + _InputReconParm.AcqInfo.NInputPrjOffset.ToString();
                            }
                            else if (lines[i].StartsWith("ProjectionFileName") && !string.IsNullOrEmpty(_InputReconParm.AcqInfo.SProjectionFileName.ToString()))
                            {
                                // The written value is convertResFile, not SProjectionFileName.
                                // SProjectionFileName only decides whether the line is rewritten.
                                lines[i] = "ProjectionFileName = " + convertResFile;
                            }
                            else if (lines[i].StartsWith("Scatter") && !lines[i].StartsWith("ScatterFilename") && !string.IsNullOrEmpty(_InputReconParm.ScaInfo.BIsScatter.ToString()))
                            {
                                lines[i] = "Scatter = " + _InputReconParm.ScaInfo.BIsScatter.ToString();
                            }
                            else if (lines[i].StartsWith("ScatterFilename") && !string.IsNullOrEmpty(_InputReconParm.ScaInfo.SScatterFilename.ToString()))
                            {
                                lines[i] = "ScatterFilename = " + _InputReconParm.ScaInfo.SScatterFilename;
                            }
                            else if (lines[i].StartsWith("HeartPosition") && !string.IsNullOrEmpty(_InputReconParm.PatientInfo.SHeartPosition.ToString()))
                            {
                                // When these fields are strings, ToString returns the string
                                // itself, so an empty value keeps the file's line. A null value
                                // throws NullReferenceException, and the catch then returns false
                                // before WriteAllLines runs, leaving the file untouched.
                                lines[i] = "HeartPosition = " + _InputReconParm.PatientInfo.SHeartPosition;
                            }
                            else if (lines[i].StartsWith("Posture") && !string.IsNullOrEmpty(_InputReconParm.PatientInfo.SPosture.ToString()))
                            {
                                lines[i] = "Posture = " + _InputReconParm.PatientInfo.SPosture;
                            }
                            else if (lines[i].StartsWith("Orientation") && !string.IsNullOrEmpty(_InputReconParm.PatientInfo.SOrientation.ToString()))
                            {
                                lines[i] = "Orientation = " + _InputReconParm.PatientInfo.SOrientation;
                            }
                            else if (lines[i].StartsWith("Gender") && !string.IsNullOrEmpty(_InputReconParm.PatientInfo.SGender.ToString()))
                            {
                                lines[i] = "Gender = " + _InputReconParm.PatientInfo.SGender;
                            }
                            else if (lines[i].StartsWith("Age") && !string.IsNullOrEmpty(_InputReconParm.PatientInfo.NAge.ToString()))
                            {
                                // This is a prefix match, so any line starting with "Age" is
                                // replaced, whatever follows it.
                                lines[i] = "Age = " + _InputReconParm.PatientInfo.NAge.ToString();
                            }
                            else if (lines[i].StartsWith("Weight") && !string.IsNullOrEmpty(_InputReconParm.PatientInfo.Weight.ToString()))
                            {
                                lines[i] = "Weight = " + _InputReconParm.PatientInfo.Weight.ToString();
                            }
                            else if (lines[i].StartsWith("Height") && !string.IsNullOrEmpty(_InputReconParm.PatientInfo.Height.ToString()))
                            {
                                lines[i] = "Height = " + _InputReconParm.PatientInfo.Height.ToString();
                            }
                            else if (lines[i].StartsWith("muMapFilename") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.SmuMapFilename))
                            {
                                // This guard tests the string directly, so a null muMapFilename
                                // keeps the line instead of throwing.
                                lines[i] = "muMapFilename = " + _InputReconParm.AtteInfo.SmuMapFilename;
                            }
                            else if (lines[i].StartsWith("muMapFileOffset") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.NmuMapFileOffset.ToString()))
                            {
                                lines[i] = "muMapFileOffset = " + _InputReconParm.AtteInfo.NmuMapFileOffset.ToString();
                            }
                            else if (lines[i].StartsWith("muMapSizeX") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.NmuMapSizeX.ToString()))
                            {
                                lines[i] = "muMapSizeX = " + _InputReconParm.AtteInfo.NmuMapSizeX;
                            }
                            else if (lines[i].StartsWith("muMapSizeY") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.NmuMapSizeY.ToString()))
                            {
                                lines[i] = "muMapSizeY = " + _InputReconParm.AtteInfo.NmuMapSizeY;
                            }
                            else if (lines[i].StartsWith("muMapSizeZ") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.NmuMapSizeZ.ToString()))
                            {
                                lines[i] = "muMapSizeZ = " + _InputReconParm.AtteInfo.NmuMapSizeZ;
                            }
                            else if (lines[i].StartsWith("muMapVoxelSizeX") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.FmuMapVoxelSizeX.ToString("r")))
                            {
                                // These muMap float lines are built by plain concatenation, which
                                // uses the default ToString, while their guards test the "r" form.
                                // The text written may therefore differ from the round-trip form
                                // in its number of digits.
                                lines[i] = "muMapVoxelSizeX = " + _InputReconParm.AtteInfo.FmuMapVoxelSizeX;
                            }
                            else if (lines[i].StartsWith("muMapVoxelSizeY") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.FmuMapVoxelSizeY.ToString("r")))
                            {
                                lines[i] = "muMapVoxelSizeY = " + _InputReconParm.AtteInfo.FmuMapVoxelSizeY;
                            }
                            else if (lines[i].StartsWith("muMapVoxelSizeZ") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.FmuMapVoxelSizeZ.ToString("r")))
                            {
                                lines[i] = "muMapVoxelSizeZ = " + _InputReconParm.AtteInfo.FmuMapVoxelSizeZ;
                            }
                            else if (lines[i].StartsWith("muMapOffsetX") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.FmuMapOffsetX.ToString("r")))
                            {
                                lines[i] = "muMapOffsetX = " + _InputReconParm.AtteInfo.FmuMapOffsetX;
                            }
                            else if (lines[i].StartsWith("muMapOffsetY") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.FmuMapOffsetY.ToString("r")))
                            {
                                lines[i] = "muMapOffsetY = " + _InputReconParm.AtteInfo.FmuMapOffsetY;
                            }
                            else if (lines[i].StartsWith("muMapOffsetZ") && !string.IsNullOrEmpty(_InputReconParm.AtteInfo.FmuMapOffsetZ.ToString("r")))
                            {
                                lines[i] = "muMapOffsetZ = " + _InputReconParm.AtteInfo.FmuMapOffsetZ;
                            }
                            else if (lines[i].StartsWith("outputFolder") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.SOutputFolder))
                            {
                                // Like muMapFilename, outputFolder is guarded on the string
                                // itself, so a null or empty folder keeps the file's line.
                                lines[i] = "outputFolder = " + _InputReconParm.ConfigInfo.SOutputFolder;
                            }
                            else if (lines[i].StartsWith("outputOffset") && !string.IsNullOrEmpty(_InputReconParm.ConfigInfo.SOutputOffset.ToString()))
                            {
                                lines[i] = "outputOffset = " + _InputReconParm.ConfigInfo.SOutputOffset.ToString();
                            }
                        }
                    }
                    // This line is reached only when every line was processed without throwing, so
                    // a failure part way through leaves the file as it was.
                    File.WriteAllLines(configFilePath, lines, Encoding.Default);
                }
                else
                {
                    Console.WriteLine("Error: 配置文件MPHRecon.ini不存在");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends here with false, including a locked file or a null string
                // field above.
                bRes = false;
                Console.WriteLine("Error: SetConfigParamToCfgFile catch ex: " + ex.ToString());
            }

            return bRes;
        }


        private bool SaveScanDataForRecon(string filename, ushort[] imageDataArr)
        {
            // Writes the samples as raw 16-bit little-endian values with no header, so N samples
            // make 2N bytes. For example, a 128 by 128 frame of 16384 samples gives a 32768-byte
            // file.
            bool bRes = true;

            // A null name, a null array or an empty array returns false without touching the disk.
            if (string.IsNullOrEmpty(filename) || imageDataArr == null || imageDataArr.Length == 0)
            {
                return false;
            }

            try
            {
                // Any existing file is deleted first; File.Create would also truncate it.
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                FileStream fs = File.Create(filename);
                BinaryWriter writer = new BinaryWriter(fs);
                foreach (ushort data in imageDataArr)
                {
                    writer.Write(data);
                }

                writer.Close();
                fs.Close();
            }
            catch (IOException ex)
            {
                // Only IOException is caught. Other exceptions, such as
                // UnauthorizedAccessException for a read-only file, leave the method.
                bRes = false;
                Console.WriteLine(ex.Message);
            }

            return bRes;
        }

        public void UpdateInvoke(object obj)
        {
            // obj must be non-null, since GetType on null throws NullReferenceException. Unlike
            // Init, this takes the object's public methods without requiring MessageTypeAttribute
            // on its type.
            var type = obj.GetType();
            var methods = type.GetMethods().Where(method => method.GetCustomAttributes<MessageKeyAttribute>() != null && method.GetCustomAttributes<MessageKeyAttribute>().Count() > 0);
            // If no method is marked, nothing is bound and no error is raised.
            if (methods == null || methods.Count() == 0) return;
            foreach (var method in methods)
            {
                var attrs = method.GetCustomAttributes<MessageKeyAttribute>();
                foreach (var attr in attrs)
                {
                    if (attr.Enabled)
                    {
                        try
                        {
                            // Binding to obj makes the delegate call this instance's method. A
                            // method whose signature does not fit ReceiveMessageDelegate makes
                            // CreateDelegate throw.
                            ReceiveMessageDelegate d = (ReceiveMessageDelegate)Delegate.CreateDelegate(typeof(ReceiveMessageDelegate), obj, method);
                            // The indexer adds or overwrites, so a key unknown to Init is added,
                            // and a later UpdateInvoke for the same key replaces the earlier
                            // handler. A key added after OnRegistResult is not in the subscription
                            // list.
                            messageAction[attr.Key] = d;
                        }
                        catch (Exception ex)
                        {
                            // The first failure aborts the loop, and handlers bound before it stay
                            // in place.
                            throw new Exception("反射创建失败", ex);
                        }
                    }
                }
            }
        }
        #region INovelBusNodeNotify Members

        /// <summary>
        /// Empty: other nodes registering or leaving do not change this manager.
        /// </summary>
        public void OnOtherBusNodeRegistNotify(INovelBusNode busNode, string sOtherBusNodeName)
        {
        }

        public void OnOtherBusNodeUnregistNotify(INovelBusNode busNode, string sOtherBusNodeName)
        {
        }

        /// <summary>
        /// Subscribes once per successful registration, using the keys present in messageAction at
        /// that moment. On failure nothing is stored and the error text is ignored.
        /// </summary>
        public void OnRegistResult(INovelBusNode busNode, bool bSuccess, string strErrorInfo)
        {
            if (bSuccess)
            {
                this.busNode = busNode;
                // ToList takes a snapshot, so later changes to messageAction do not alter the
                // subscribed list.
                listMessageIDs = messageAction.Select(item => item.Key).ToList();
                busNode.SubscribeMessage(listMessageIDs);//APP 订阅消息
            }
        }

        public void OnUnregistNotify(INovelBusNode busNode)
        {
        }

        public void OnDataUpdateNotify(INovelBusNode busNode, bool bDelete, string strDataID)
        {
        }

        /// <summary>
        /// Empty, so data delivered through this callback rather than as a message is not acted on.
        /// </summary>
        public void OnReceiveData(INovelBusNode busNode, string sDataID, byte[] pData, int nDataLen)
        {
        }
        #endregion
    }
}
