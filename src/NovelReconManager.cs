/*
 * Hosts the reconstruction server as a single process-wide object. StartReconServer reads an ini
 * file for the bus address and opens the bus socket. It then loads per-kind task limits from an
 * XML file and share settings from the platform config. After that it sizes the MPH and Tomo task
 * managers with those limits and instantiates every BaseBusiness subclass in this assembly. Config
 * loading must run before InitTaskManager, because LoadReconServerCfgFile overwrites the limit
 * fields that InitTaskManager reads. The remaining methods wrap the MPH, Tomo, fast and position
 * helpers, turn any exception into a false or unreported result, and reference-count fast
 * reconstruction registrations under a lock.
 */
using NovelBase;
using NovelNetConnector = NovelBase.NovelNetConnector;
using NovelBusMessageDefine;
using NovelBusNodeSocketCS;
using NovelHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml;
using NovelLogManagement;
using NovelModuleBaseNS;
using NovelMedicalPlatformConfigNS;
using Novel.CommonUtil.Helpers;

namespace NovelReconManagerBus
{
    /// <summary>
    /// Only one instance exists: the constructor is private and the static field builds it when the
    /// type is first used, so the instance lock and the static counter belong to that one object.
    /// </summary>
    public class NovelReconManager : NovelModuleBase
    {
        private static readonly NovelReconManager singleton = new NovelReconManager();
        public static NovelReconManager Singleton
        {
            get
            {
                return singleton;
            }
        }

        /// <summary>
        /// Guards the read-modify-write of the fast reconstruction counter in
        /// RegistFastReconInterface and UnRegistFastReconInterface, so two concurrent registrations
        /// cannot both see the count as 1.
        /// </summary>
        private Object _lockObj = new object();
        /// <summary>
        /// Number of outstanding fast reconstruction registrations; starts at 0 and is exposed
        /// through the static m_FastReconRegistCount property.
        /// </summary>
        private static int _FastReconRegistCount = 0;

        //构造
        private NovelReconManager()
        {
            // Runs once, when the singleton field is initialized.
            ExceptionHelper.Init();
        }

        // 配置服务器
        public NovelBusNodeSocket m_novelBusNodeSocket = null;
        /// <summary>
        /// 启动服务器
        /// </summary>
        public bool StartReconServer()
        {
            // Prepares the message manager with this assembly before InitConfig creates the socket
            // and assigns the manager as its notification target.
            NovelBusMessageManager.Singleton.Init(System.Reflection.Assembly.GetExecutingAssembly(), false);

            // A false result is only printed; startup goes on, so the task managers get whatever
            // limits were loaded, or the field defaults 1, 10 and 4 if the XML was never read.
            bool bInit = InitConfig();
            if (!bInit)
            {
                Console.WriteLine("初始化失败");
            }

            InitTaskManager();

            // The result of the whole startup comes from AutoRegister alone, so it can be true
            // even when config loading failed.
            return AutoRegister();
        }

        private string strCfgFilePath = "";
        /// <summary>
        /// Concurrency limits handed to the task managers; these initial values stay unless
        /// LoadReconServerCfgFile finds matching entries in ReconServerConfig.xml.
        /// </summary>
        private int MPHReconMaxTaskNum = 1;
        private int TomoReconMaxTaskNum_FBP = 10;
        private int TomoReconMaxTaskNum_OSEM = 4;
        /// <summary>
        /// Must run after InitConfig so the XML limits apply; the FBP and OSEM managers are set up
        /// separately, each with its own limit.
        /// </summary>
        private void InitTaskManager()
        {
            MPHReconTaskHelper.Instance.InitMPHReconTaskManager(MPHReconMaxTaskNum);
            TomoReconTaskHelper.Instance.InitTomoReconTaskManager(TomoReconType.Tomo_FBP, TomoReconMaxTaskNum_FBP);
            TomoReconTaskHelper.Instance.InitTomoReconTaskManager(TomoReconType.Tomo_OSEM, TomoReconMaxTaskNum_OSEM);
        }

        /// <summary>
        /// 读配置文件
        /// </summary>
        private bool InitConfig()
        {
            bool bRslt = true;

            // A failed InitBusSocket makes the result false. Any exception, including a missing
            // ini file, is logged, skips the remaining steps, and makes the result false too.
            try
            {
                // The ini path is resolved from the application base directory, not the working
                // directory, going one folder up from the executable's folder.
                string strcfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Config\Algorithm\Templates\Recon\ReconConfig.ini");

                // If the combined path containing ".." is not found, it is normalized with
                // Path.GetFullPath and checked once more before giving up.
                if (!File.Exists(strcfgPath))
                {
                    strcfgPath = Path.GetFullPath(strcfgPath);
                }

                if (!File.Exists(strcfgPath))
                {
                    throw new Exception("配置文件不存在");
                }

                // Missing keys fall back to the defaults written in these calls.
                string strIP = IniHelper.Read("BusNodeSocket", "IP", "192.168.1.1", strcfgPath);
                // Convert.ToUInt16 throws on text that is not a whole number from 0 to 65535, for
                // example "70000", which lands in the catch and makes InitConfig return false
                // before any socket is created.
                ushort uPort = Convert.ToUInt16((IniHelper.Read("BusNodeSocket", "Port", "20020", strcfgPath)));

                if (!InitBusSocket(strIP, uPort))
                {
                    bRslt = false;
                }

                //加载服务端配置文件
                LoadReconServerCfgFile();

                //获取配置文件路径和分享文件名
                string strPlatformcfgPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), @"..\Config\NovelMedicalPlatformConfig.xml");
                // The platform XML path is built from the current working directory, unlike the
                // ini path above, so starting the process from another folder changes which file
                // is read.
                NovelLog.WriteLog(Log4NetLevel.Info, "NovelMedicalStation", "StationPlatform", "Load plaform config file：{0}.", strPlatformcfgPath);
                NovelMedicalPlatformConfig.Instance().LoadConfig(strPlatformcfgPath);

                // All four share settings come from nodes under SystemConfig\ShareDirection in the
                // platform config loaded just above, so LoadConfig must run first.
                string strLocalPath = NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\ShareDirection\\Localpath");
                // Prefixes two backslashes to form a UNC path, e.g. a stored value server\share
                // becomes \\server\share.
                string strServerPath = @"\\" + NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\ShareDirection\\ServerPath");
                string userName = NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\ShareDirection\\LoginUser");
                string userPwd = NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\ShareDirection\\LoginPassword");

                // The share is connected last, so a failure here cannot undo the socket setup.
                NovelNetConnector.NetworkConnection.Connect(strServerPath, strLocalPath, userName, userPwd);
            }
            catch (Exception ex)
            {
                bRslt = false;
                NovelLog.WriteLog(Log4NetLevel.Error, "NovelReconServer", "InitConfig", "InitConfig catch ex, error: {0}", ex.Message);
            }
            return bRslt;
        }

        /// <summary>
        /// 初始化Bus节点
        /// </summary>
        private bool InitBusSocket(string IP, UInt16 uPort)
        {
            bool bRslt = false;

            // Each call replaces the socket object held in the field.
            m_novelBusNodeSocket = new NovelBusNodeSocket("NovelReconServer");

            if (null != m_novelBusNodeSocket)
            {
                m_novelBusNodeSocket.BusNodeNotify = NovelBusMessageManager.Singleton;
                // The method returns what Init reports; the console line below is printed whatever
                // that result is.
                bRslt = m_novelBusNodeSocket.Init(IP, uPort, 3600);

                Console.WriteLine("初始化Socket成功：" + IP + " " + uPort);
            }
            return bRslt;
        }

        /// <summary>
        /// 自动注册BUS程调用
        /// </summary>
        private bool AutoRegister()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();//获取当前程序集。也可以采用Assembly.LoadFrom,是Load的作用相同。
            // IsSubclassOf also matches indirect descendants but not BaseBusiness itself;
            // ReconReqBusiness in this assembly is one match.
            var query = assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseBusiness)));//查询程序集中的所有继承BaseBusiness的类
            // Returns false only when no such type exists; any match makes the result true.
            if (query.Count() == 0)
            {
                return false;
            }
            // Each type is built through its parameterless constructor and the instance is not
            // kept here; an abstract type or one without such a constructor throws into the catch
            // below.
            foreach (var item in query)
            {
                try
                {
                    // An exception here is logged so that one failing type does not stop the
                    // rest; the method still returns true.
                    Activator.CreateInstance(item); //创建每一个类的实例
                }
                catch (Exception ex)
                {
                    NovelLog.WriteLog(Log4NetLevel.Error, "NovelReconServer", "AutoRegister", "Create {0} failed, error: {1}", item.FullName, ex.ToString());
                }
            }

            return true;
        }

        /// <summary>
        /// Creates T through a constructor taking the SQL type and connection string; a failed
        /// construction is written to the console and yields false.
        /// </summary>
        private bool RegisterBusiness<T>(String sqlType, String connectionString) where T : BaseBusiness
        {
            try
            {
                Activator.CreateInstance(typeof(T), sqlType, connectionString);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Same as the overload above but through the parameterless constructor, the way
        /// AutoRegister creates each type.
        /// </summary>
        private bool RegisterBusiness<T>() where T : BaseBusiness
        {
            try
            {
                Activator.CreateInstance(typeof(T));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        public override string ModelName
        {
            get { throw new NotImplementedException(); }
        }

        public override string ModelDisplayText
        {
            get { throw new NotImplementedException(); }
        }

        public override string ModuleIconFile
        {
            get { throw new NotImplementedException(); }
        }

        public override bool StartOnLoad
        {
            get { throw new NotImplementedException(); }
        }

        public override UserControl CreateConfigurationPanel()
        {
            throw new NotImplementedException();
        }

        public override UserControl CreateView()
        {
            throw new NotImplementedException();
        }

        public override bool DestroyView(string workflowUID)
        {
            return true;
        }



        /// <summary>
        /// Reads per-kind task limits into the fields InitTaskManager uses; InitConfig calls it but
        /// ignores its result. Values parsed before an exception stay set. Values read after
        /// StartReconServer has run are not passed on by this class, since InitTaskManager is only
        /// called there.
        /// </summary>
        public bool LoadReconServerCfgFile()
        {
            bool bRslt = false;

            // Also based on the application base directory; a missing file makes Load throw, so
            // every limit keeps its default and the method returns false.
            string cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Config\Algorithm\Templates\Recon\ReconServer\ReconServerConfig.xml");
            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(cfgPath);

                //查找节点 
                XmlNode xmlNode = doc.SelectSingleNode("ReconServerConfig");
                // Without a ReconServerConfig root element the loop is skipped and the method
                // still returns true.
                if (null != xmlNode)
                {
                    foreach (XmlNode xmlNodeChild in xmlNode.ChildNodes)
                    {
                        if (xmlNodeChild.Name == "MPHRecon")
                        {
                            // Only the first child of MPHRecon is read because of the break below;
                            // later children are ignored.
                            foreach (var childNodeItem in xmlNodeChild.ChildNodes)
                            {
                                XmlNode childItem = childNodeItem as XmlNode;
                                // int.TryParse writes 0 to the field when Max is not a number, so
                                // Max="abc" sets the MPH limit to 0 instead of keeping 1; a child
                                // without Max, or a node with no attributes such as an XML
                                // comment, throws and the catch logs it.
                                int.TryParse(childItem.Attributes["Max"].Value, out MPHReconMaxTaskNum);
                                break;
                            }
                        }
                        else if (xmlNodeChild.Name == "TomoRecon")
                        {
                            // Every child is checked; if two children share a Type the later Max
                            // wins, and children with any other Type are skipped.
                            foreach (var childNodeItem in xmlNodeChild.ChildNodes)
                            {
                                XmlNode childItem = childNodeItem as XmlNode;
                                // A missing Type attribute throws here and ends parsing through
                                // the catch.
                                string type = childItem.Attributes["Type"].Value;
                                if (TomoReconTaskHelper.TOMO_TYPE_FBP == type)
                                {
                                    // E.g. a child whose Type equals
                                    // TomoReconTaskHelper.TOMO_TYPE_FBP with Max="6" sets the FBP
                                    // limit to 6; an unparsable Max sets it to 0.
                                    int.TryParse(childItem.Attributes["Max"].Value, out TomoReconMaxTaskNum_FBP);
                                }
                                else if (TomoReconTaskHelper.TOMO_TYPE_OSEM == type)
                                {
                                    int.TryParse(childItem.Attributes["Max"].Value, out TomoReconMaxTaskNum_OSEM);
                                }
                            }
                        }
                    }
                }
                bRslt = true;
            }
            catch (Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.Error, "NovelReconServer", "LoadReconServerCfgFile", "Load xml file failed, file: {0} error: {1}", cfgPath, ex.Message);
            }

            return bRslt;
        }

        #region 静态库接口
        /// <summary>
        /// Unlike the fast interface, the MPH and Tomo register and unregister calls are neither
        /// counted nor locked; each call goes straight to the helper and any exception becomes
        /// false.
        /// </summary>
        public bool RegistMPHReconInterface()
        {
            bool nRet = true;
            try
            {
                MPHReconTaskHelper.Instance.InitMPHReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// Calls the helper every time, whether or not RegistMPHReconInterface ran before.
        /// </summary>
        public bool UnRegistMPHReconInterface()
        {
            bool nRet = true;
            try
            {
                MPHReconTaskHelper.Instance.UnInitializeMPHReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// Same pattern as the MPH pair, forwarding to the Tomo helper.
        /// </summary>
        public bool RegistTomoReconInterface()
        {
            bool nRet = true;
            try
            {
                TomoReconTaskHelper.Instance.InitTomoReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        public bool UnRegistTomoReconInterface()
        {
            bool nRet = true;
            try
            {
                TomoReconTaskHelper.Instance.UnInitializeTomoReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }
        #endregion

        /// <summary>
        /// 静态库接口引用次数
        /// </summary>
        static public int m_FastReconRegistCount
        {
            // Reads and writes go straight to the static field; the register methods in this class
            // change it only while holding _lockObj.
            get
            {
                return _FastReconRegistCount;
            }
            set
            {
                _FastReconRegistCount = value;
            }
        }

        /// <summary>
        /// Reference-counted: only the call that moves the count from 0 to 1 initializes the
        /// helper, so three calls initialize once and leave the count at 3, with the second and
        /// third returning true at once.
        /// </summary>
        public bool RegistFastReconInterface()
        {
            bool nRet = true;
            try
            {
                lock (_lockObj)
                {
                    // The count rises before the init, so a failed first init still counts, and
                    // the next call, seeing 2, does not retry it.
                    m_FastReconRegistCount++;

                    if (1 == m_FastReconRegistCount)
                    {
                        nRet = InitFastReconInterface();
                    }
                }
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// Mirrors the register method: with a count of 3, the first two calls only decrement and
        /// the third, reaching 0, uninitializes.
        /// </summary>
        public bool UnRegistFastReconInterface()
        {
            bool nRet = true;
            try
            {
                lock (_lockObj)
                {
                    m_FastReconRegistCount--;
                    // Tests for not greater than zero, so an extra call that takes the count to -1
                    // also uninitializes; the next register then brings it to 0, not 1, and skips
                    // init.
                    if (!(0 < m_FastReconRegistCount))
                    {
                        nRet = UnInitFastReconInterface();
                    }
                }
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// Called from RegistFastReconInterface while the lock is held; an exception from the
        /// helper becomes false.
        /// </summary>
        protected bool InitFastReconInterface()
        {
            bool nRet = true;
            try
            {
                FastReconTaskHelper.Instance.InitReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// Called from UnRegistFastReconInterface while the lock is held, once the count is 0 or
        /// below.
        /// </summary>
        protected bool UnInitFastReconInterface()
        {
            bool nRet = true;
            try
            {
                FastReconTaskHelper.Instance.UnInitializeReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// The start, stop, continue and pause calls do not check the registration count; each
        /// forwards one helper call and maps an exception to false.
        /// </summary>
        public bool StartFastRecon()
        {
            bool nRet = true;
            try
            {
                FastReconTaskHelper.Instance.StartReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        public bool StopFastRecon()
        {
            bool nRet = true;
            try
            {
                FastReconTaskHelper.Instance.StopReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        public bool ContinueFastRecon()
        {
            bool nRet = true;
            try
            {
                FastReconTaskHelper.Instance.ContinueReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        public bool PauseFastRecon()
        {
            bool nRet = true;
            try
            {
                FastReconTaskHelper.Instance.PauseReconCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// Initializes and then starts the position calculation on every call; if
        /// InitPositionCalculate throws, the start is skipped. The status stays in a local, so the
        /// caller gets no result.
        /// </summary>
        public void StartMPHPosition(bool bIsNM)
        {
            bool nRet = true;
            try
            {
                PositionTaskHelper.Instance.InitPositionCalculate();
                PositionTaskHelper.Instance.StartPositionCalculate(bIsNM);
            }
            catch (Exception)
            {
                nRet = false;
            }
        }

        /// <summary>
        /// Returns false when the helper's uninitialize throws.
        /// </summary>
        public bool UnInitPositionInterface()
        {
            bool nRet = true;
            try
            {
                PositionTaskHelper.Instance.UnInitializePositionCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }

            return nRet;
        }

        /// <summary>
        /// Passes the dictionary and length through to the helper; bufferLength comes back as the
        /// helper set it, and stays as passed if the helper throws before writing it.
        /// </summary>
        public bool PositionGetOutputInterface(Dictionary<String, float> inPutBuffer, ref int bufferLength)
        {
            bool nRet = true;
            try
            {
                PositionTaskHelper.Instance.PositionGetOutput(inPutBuffer, ref bufferLength);
            }
            catch (Exception)
            {
                nRet = false;
            }
            return nRet;
        }

        /// <summary>
        /// Starts from a caller-supplied parameter object, without the init step that
        /// StartMPHPosition performs; exceptions are caught and not reported.
        /// </summary>
        public void StartMPHPositionByParam(object inputParam)
        {
            bool nRet = true;
            try
            {
                PositionTaskHelper.Instance.StartPositionByParam(inputParam);
            }
            catch (Exception)
            {
                nRet = false;
            }
        }

        /// <summary>
        /// Pause, stop and continue each forward one helper call and swallow any exception without
        /// returning a result.
        /// </summary>
        public void PauseMPHPosition()
        {
            bool nRet = true;
            try
            {
                PositionTaskHelper.Instance.PausePositionCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }
        }

        public void StopMPHPosition()
        {
            bool nRet = true;
            try
            {
                PositionTaskHelper.Instance.StopPositionCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }
        }

        public void ContinueMPHPosition()
        {
            bool nRet = true;
            try
            {
                PositionTaskHelper.Instance.ContinuePositionCalculate();
            }
            catch (Exception)
            {
                nRet = false;
            }
        }

    }
}
