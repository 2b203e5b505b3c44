/*
 * Drives a native reconstruction library and prepares its inputs and outputs through one lazily
 * created shared instance. InitReconCalculate registers the state callback and initializes the
 * native interface. StartReconCalculate then runs the calculation on a task manager limited to one
 * running task, while stop, pause and continue call the library directly. A state of 9 reported to
 * OnReconStateChangeEvent raises FastReconComplateAction. Before a run, SetFastReconParam rewrites
 * MPHRecon.ini from the scan parameters and, through GetConvertAcqResData and
 * SaveScanDataForRecon, turns the acquired image files into a raw float file. The other methods
 * convert between byte, ushort and float buffers, read the float result back, split it into volume
 * frames, and map the configured HLA, VLA and SA regions to pixel rectangles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NovelAcquireServerDefine;
using NovelBase;
using NovelBase.NovelNetConnector;
using NovelBusMessageDefine;
using NovelDicomHelper;
using NovelLogManagement;
using NovelSPECTAcqDefine.NovelMPHDataDefine;

namespace NovelReconManagerBus
{
    public class FastReconTaskHelper
    {
        /// <summary>
        /// Guards only the creation of _instance in the Instance getter; the instance methods take
        /// a different lock (this).
        /// </summary>
        private static readonly object lockObj = new object();
        private static FastReconTaskHelper _instance;

        /// <summary>
        /// Raised from OnReconStateChangeEvent on state 9, while the instance lock is held and on
        /// whatever thread the native callback arrives.
        /// </summary>
        public Action FastReconComplateAction;

        /// <summary>
        /// Entry points of the native reconstruction library, all cdecl; the methods below do not
        /// check the bool they return.
        /// </summary>
        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool InitReconInterface();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool UnInitializeReconInterface();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReconCalculate();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReconPause();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReconStop();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReconContinue();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReconIdle();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool IsReconPaused();

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool GetReconOutput(char[] bufOutput, int nLen);

        [DllImport("NovelReconInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReconRelease();

        /// <summary>
        /// Static, but assigned by the private constructor, so it stays null until Instance is
        /// first read; StartReconCalculate depends on it being set.
        /// </summary>
        public static CommonTaskManager m_FastReconTaskManager = null;

        /// <summary>
        /// Signature the native library calls back with; OnReconStateChangeEvent reads the second
        /// argument as a state code and ignores the first.
        /// </summary>
        public delegate void ReconCallbackDelegate(int iProcess, int iListenType);
        [DllImport("NovelReconInterfaced.dll")]
        public static extern bool ReconProcessCallback(ReconCallbackDelegate call);
        /// <summary>
        /// Holds the registered delegate so the garbage collector does not reclaim it while native
        /// code still holds a pointer to it; a delegate kept only in a local would become
        /// collectable once InitReconCalculate returns.
        /// </summary>
        private static ReconCallbackDelegate m_ReconDelegate = null;

        /// <summary>
        /// Region names; GetFramePost uses them as dictionary keys, so they must stay distinct from
        /// each other.
        /// </summary>
        public string D_HLA = "HLA";
        public string D_VLA = "VLA";
        public string D_SA = "SA";

        /// <summary>
        /// Each of these twelve values is read from platform config once, when the singleton is
        /// built, so a later config change is not seen by this instance; an exception here leaves
        /// _instance null and surfaces from the Instance getter, which tries again on the next
        /// call.
        /// </summary>
        public int HLA_Detector_Num = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\HLA\\Detector_Num", "Value"));
        public int HLA_StartPointX_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\HLA\\StartPointX_mm", "Value"));
        public int HLA_StartPointZ_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\HLA\\StartPointZ_mm", "Value"));
        public int HLA_RectSide_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\HLA\\RectSide_mm", "Value"));

        public int VLA_Detector_Num = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\VLA\\Detector_Num", "Value"));
        public int VLA_StartPointX_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\VLA\\StartPointX_mm", "Value"));
        public int VLA_StartPointZ_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\VLA\\StartPointZ_mm", "Value"));
        public int VLA_RectSide_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\VLA\\RectSide_mm", "Value"));

        public int SA_Detector_Num = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\SA\\Detector_Num", "Value"));
        public int SA_StartPointX_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\SA\\StartPointX_mm", "Value"));
        public int SA_StartPointZ_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\SA\\StartPointZ_mm", "Value"));
        public int SA_RectSide_mm = Convert.ToInt32(NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetAttributeValue("SystemConfig\\ScanConfig\\MPHPositionAcqConfig\\SA\\RectSide_mm", "Value"));

        #region  构造函数

        private FastReconTaskHelper()
        {
            m_FastReconTaskManager = new CommonTaskManager();
            m_FastReconTaskManager.AutoCancelPreviousTask = false;
            m_FastReconTaskManager.UseSingleThread = true;
            m_FastReconTaskManager.TaskMaxRunNum = 1;
        }

        #endregion

        #region  单例

        public static FastReconTaskHelper Instance
        {
            get
            {
                // Checked a second time inside the lock so that two threads which both saw null
                // create only one instance.
                if (_instance == null)
                {
                    lock (lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new FastReconTaskHelper();
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion

        /// <summary>
        /// 初始化重建计算（才可使用重建计算功能）
        /// </summary>
        public void InitReconCalculate()
        {
            // Must run before StartReconCalculate; the callback is registered before
            // InitReconInterface, so it is already in place when the native interface starts.
            m_ReconDelegate = OnReconStateChangeEvent;
            ReconProcessCallback(m_ReconDelegate);
            InitReconInterface();
            GC.KeepAlive(m_FastReconTaskManager);
        }

        /// <summary>
        /// 反初始化重建计算资源
        /// </summary>
        public void UnInitializeReconCalculate()
        {
            // Counterpart of InitReconCalculate; the callback delegate stays referenced in
            // m_ReconDelegate afterwards.
            UnInitializeReconInterface();
        }

        /// <summary>
        /// 启动重建计算
        /// </summary>
        public async void StartReconCalculate()
        {
            // Because the method is async void, the caller regains control at this await and
            // cannot observe completion or exceptions; in this class the end of a run is only
            // signalled through FastReconComplateAction.
            await m_FastReconTaskManager.Run(() =>
            {
                ReconCalculate();
                GC.KeepAlive(m_FastReconTaskManager);
                return 0;
            });
        }

        /// <summary>
        /// 停止重建计算
        /// </summary>
        public void StopReconCalculate()
        {
            // Called directly, not through m_FastReconTaskManager, so it reaches the native
            // library on the caller's thread even while the ReconCalculate task is still running.
            ReconStop();
            GC.KeepAlive(m_FastReconTaskManager);
        }

        /// <summary>
        /// 暂停重建计算
        /// </summary>
        public void PauseReconCalculate()
        {
            // Also called directly on the caller's thread, alongside a running ReconCalculate
            // task.
            ReconPause();
            GC.KeepAlive(m_FastReconTaskManager);
        }

        /// <summary>
        /// 继续重建计算
        /// </summary>
        public void ContinueReconCalculate()
        {
            // Direct call as well; whether the calculation actually resumes is up to the native
            // library.
            ReconContinue();
            GC.KeepAlive(m_FastReconTaskManager);
        }

        /// <summary>
        /// convert framerpost image
        /// </summary>
        /// <param name="aftConvertData"></param>
        /// <param name="imagePixelData"></param>
        /// <param name="framePostInfo"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        public void ConvertFramePost(ref List<byte> aftConvertData, byte[] imagePixelData, FramePostInfo framePostInfo, int imageWidth, int imageHeight)
        {
            // The casts truncate toward zero, so a dDimX of 80.6 gives a region 80 pixels wide.
            int getSaveRangeX = (int)framePostInfo.dDimX;
            int getSaveRangeY = (int)framePostInfo.dDimY;

            // Rows are walked upward from dY0: y = 0 reads image row dY0, y = 1 reads row dY0 - 1,
            // and so on. GetFramePost measures Z upward while image rows grow downward.
            for (int y = 0; y < getSaveRangeY; y++)
            {
                // 在图片外
                int yValue = (int)framePostInfo.dY0 - y;
                // yValue only decreases as y grows, so this can stop the loop only on the first
                // row, when dY0 is at or past the last row; in that case nothing is copied.
                if (yValue >= imageHeight)
                {
                    break;
                }

                for (int x = 0; x < getSaveRangeX; x++)
                {
                    int xValue = (int)framePostInfo.dX0 + x;
                    // Columns past the right edge end the row early, so clipped rows add fewer
                    // bytes and the length of aftConvertData is not always dDimX * dDimY.
                    if (xValue >= imageWidth)
                    {
                        break;
                    }

                    // 保留区域
                    int pixelIndex = yValue * imageWidth + xValue;
                    // Indexes outside the image are not copied.
                    if (0 <= pixelIndex && pixelIndex < imagePixelData.Length)
                    {
                        // One byte per pixel is read and appended to whatever aftConvertData
                        // already holds. Example: width 256, dX0 88, dY0 68 makes index 68 * 256 +
                        // 88 = 17496 the first byte copied.
                        aftConvertData.Add(imagePixelData[pixelIndex]);
                    }
                }
            }
        }

        /// <summary>
        /// 加载静态图像配置参数
        /// </summary>
        /// <param name="staticImageList"></param>
        public void LoadImageSetFromXML(ref List<StaticImage> staticImageList)
        {
            try
            {
                // Values come from the fields filled from platform config at construction, not
                // from a file read here; entries are appended in HLA, VLA, SA order.
                StaticImage imageHla = new StaticImage();
                imageHla.strStaticImageName = this.D_HLA;
                imageHla.nDetector_Num = this.HLA_Detector_Num;
                imageHla.nStartPointX_mm = this.HLA_StartPointX_mm;
                imageHla.nStartPointZ_mm = this.HLA_StartPointZ_mm;
                imageHla.nRectSide_mm = this.HLA_RectSide_mm;

                StaticImage imageVla = new StaticImage();
                imageVla.strStaticImageName = this.D_VLA;
                imageVla.nDetector_Num = this.VLA_Detector_Num;
                imageVla.nStartPointX_mm = this.VLA_StartPointX_mm;
                imageVla.nStartPointZ_mm = this.VLA_StartPointZ_mm;
                imageVla.nRectSide_mm = this.VLA_RectSide_mm;

                StaticImage imageS = new StaticImage();
                imageS.strStaticImageName = this.D_SA;
                imageS.nDetector_Num = this.SA_Detector_Num;
                imageS.nStartPointX_mm = this.SA_StartPointX_mm;
                imageS.nStartPointZ_mm = this.SA_StartPointZ_mm;
                imageS.nRectSide_mm = this.SA_RectSide_mm;

                staticImageList.Add(imageHla);
                staticImageList.Add(imageVla);
                staticImageList.Add(imageS);
            }
            catch (Exception)
            {
                // Because the list is passed by ref, a failure leaves the caller's variable null,
                // even if some entries were already added.
                staticImageList = null;
            }
        }

        /// <summary>
        /// 计算各静态图像的帧位置信息
        /// </summary>
        /// <param name="staticImageList"></param>
        public bool GetFramePost(List<StaticImage> staticImageList, ref Dictionary<string, FramePostInfo> framePostInfoList, double dXPixelPerMM, double dYPixelPerMM, int nImageXLen, int nImageYLen)
        {
            // A null list throws, and a name already present in framePostInfoList makes
            // Dictionary.Add throw ArgumentException, so the dictionary must not already hold
            // these region names.
            foreach (var image in staticImageList)
            {
                FramePostInfo postInfo = new FramePostInfo();
                postInfo.nDet = image.nDetector_Num;

                // 图片中心为原点
                postInfo.dX0 = image.nStartPointX_mm * dXPixelPerMM + nImageXLen / 2;
                // Example: 256x256 image, 2 px/mm, StartPointX -20 mm, StartPointZ 30 mm and
                // RectSide 40 mm give dX0 = -40 + 128 = 88, dY0 = 128 - 60 = 68 and an 80x80 pixel
                // region. Z is subtracted because image rows grow downward, and nImageXLen / 2 is
                // integer division.
                postInfo.dY0 = nImageYLen / 2 - image.nStartPointZ_mm * dYPixelPerMM;
                postInfo.dDimX = image.nRectSide_mm * dXPixelPerMM;
                postInfo.dDimY = image.nRectSide_mm * dYPixelPerMM;

                // With a zero or negative scale, dSizeX and dSizeY are left unset, the entry is
                // still added and the method still returns true.
                if (0 < dXPixelPerMM && 0 < dYPixelPerMM)
                {
                    postInfo.dSizeX = 1.0 / dXPixelPerMM;
                    postInfo.dSizeY = 1.0 / dYPixelPerMM;
                }
                else
                {
                    NovelLog.WriteLog(Log4NetLevel.Fatal, "NovelMedicalStation", "GetFramePost", "dXPixelPerMM or dYPixelPerMM is 0");
                }

                framePostInfoList.Add(image.strStaticImageName, postInfo);
            }

            return true;
        }


        /// <summary>
        /// Rewrites MPHRecon.ini beside the executable in place, putting current scan data into
        /// each recognised key; empty and unrecognised lines are written back unchanged. If the
        /// file does not exist nothing happens, _ReconResultFolder keeps its passed value and true
        /// is returned. Only a failed projection conversion or an exception returns false.
        /// </summary>
        public bool SetFastReconParam(NmScanEntireProtoParam _CurrentScanParam, ref string _ReconResultFolder, List<AcqInfoNotify> m_acqInfoNotify_LocationScan, string strAcqTime_MS, string strImageDateForRecon)
        {
            bool isSucceeded = true;

            try
            {
                // 获取重建配置文件
                string strAppPath = System.AppDomain.CurrentDomain.BaseDirectory;
                string strReconFile = strAppPath + "\\MPHRecon.ini";

                if (File.Exists(strReconFile))
                {
                    string strReconCmUID = _CurrentScanParam.NCmdUID.ToString();
                    string strSharedPath = NetworkConnection.GetServerPath();

                    // 遍历文件进行修改
                    string[] arrTxtLine = File.ReadAllLines(strReconFile, Encoding.Default);
                    // Keys are matched by prefix and the first matching branch wins, so a longer
                    // key with the same start, such as outputFolderX, would also be rewritten.
                    // Because the file is overwritten, the next call starts from this call's
                    // values, which still match by prefix.
                    for (int i = 0; i < arrTxtLine.Length; i++)
                    {
                        if (string.IsNullOrEmpty(arrTxtLine[i]))
                        {
                            continue;
                        }

                        // 图像输出的目录
                        if (arrTxtLine[i].StartsWith("outputFolder"))
                        {
                            // The folder is created before the run so the output location exists;
                            // _ReconResultFolder is set only if the ini has an outputFolder line.
                            _ReconResultFolder = strSharedPath + "\\" + strReconCmUID + "\\ReconResult";
                            if (!Directory.Exists(_ReconResultFolder))
                            {
                                Directory.CreateDirectory(_ReconResultFolder);
                            }
                            arrTxtLine[i] = "outputFolder = " + _ReconResultFolder;
                        }
                        // ConfigFolder重建配置表
                        else if (arrTxtLine[i].StartsWith("ConfigFolder"))
                        {
                            // Path.Combine keeps the ..\ segment, so the path written stays
                            // relative to the application folder rather than normalised.
                            string strMPHConfigFile = Path.Combine(strAppPath, @"..\Config\Algorithm\Templates\Recon\MPHConfig");
                            arrTxtLine[i] = "ConfigFolder = " + strMPHConfigFile;
                        }
                        // 采集位置
                        else if (arrTxtLine[i].StartsWith("MotorValue_1"))
                        {
                            // Only the first location-scan notification is used. Its nine values
                            // are each followed by a comma, so the line ends with a trailing
                            // comma, and "r" keeps round-trip precision. With an empty list the
                            // line keeps its old value.
                            string strMotorValue1 = "";
                            if (0 < m_acqInfoNotify_LocationScan.Count)
                            {
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FGantryPos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FX1Pos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FY1Pos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FA1Pos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FX2Pos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FY2Pos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FA2Pos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FTableUpperPos.ToString("r") + ",";
                                strMotorValue1 = strMotorValue1 + m_acqInfoNotify_LocationScan[0].StAcqPos.FTableHeight.ToString("r") + ",";
                                arrTxtLine[i] = "MotorValue_1 = " + strMotorValue1;
                            }
                        }
                        // 采集时间
                        else if (arrTxtLine[i].StartsWith("AcqTime_MS"))
                        {
                            arrTxtLine[i] = "AcqTime_MS = " + strAcqTime_MS;
                        }
                        // 动态采集时间片段
                        else if (arrTxtLine[i].StartsWith("TimeSlices") || arrTxtLine[i].StartsWith(";TimeSlices"))
                        {
                            // A line commented out with ';' becomes active when replaced, since
                            // the new text has no ';'; for other scan types or without phases it
                            // stays as it was, commented or not. Example: frame times 1000 and
                            // 2000 build ",1000,2000", written as "TimeSlices = 1000,2000".
                            if ((int)ScanMode.PlanarDyna == _CurrentScanParam.GeneralScanParam.NScanType && null != _CurrentScanParam.StropCriteria.VecPlanarDynamicPhase)
                            {
                                if (0 < _CurrentScanParam.StropCriteria.VecPlanarDynamicPhase.Count)
                                {
                                    string strTimeSlices = "";
                                    foreach (var item in _CurrentScanParam.StropCriteria.VecPlanarDynamicPhase)
                                    {
                                        strTimeSlices = strTimeSlices + "," + item.NEachFrameTime;
                                    }
                                    arrTxtLine[i] = "TimeSlices = " + strTimeSlices.TrimStart(',');
                                }
                            }
                        }
                        else if (arrTxtLine[i].StartsWith("nTimeSlice") || arrTxtLine[i].StartsWith(";nTimeSlice"))
                        {
                            if ((int)ScanMode.PlanarDyna == _CurrentScanParam.GeneralScanParam.NScanType && null != _CurrentScanParam.StropCriteria.VecPlanarDynamicPhase)
                            {
                                if (0 < _CurrentScanParam.StropCriteria.VecPlanarDynamicPhase.Count)
                                {
                                    // The slice count equals the number of entries written to
                                    // TimeSlices under the same conditions.
                                    arrTxtLine[i] = "nTimeSlice = " + _CurrentScanParam.StropCriteria.VecPlanarDynamicPhase.Count;
                                }
                            }
                        }
                        // 采集矩阵
                        // 像素参数，投影角度参数
                        else if (arrTxtLine[i].StartsWith("ImagesizeX"))
                        {
                            string strMatrixX = _CurrentScanParam.DetImageParam.NMatrixX.ToString();
                            arrTxtLine[i] = "ImagesizeX = " + strMatrixX;
                        }
                        else if (arrTxtLine[i].StartsWith("ImagesizeZ"))
                        {
                            // The detector's Y matrix size and Y pixel size feed the
                            // reconstruction's Z keys.
                            string strMatrixZ = _CurrentScanParam.DetImageParam.NMatrixY.ToString();
                            arrTxtLine[i] = "ImagesizeZ = " + strMatrixZ;
                        }
                        else if (arrTxtLine[i].StartsWith("PixelSizeX"))
                        {
                            string strPixelSizeX = _CurrentScanParam.DetImageParam.DPixelSizeX.ToString("r");
                            arrTxtLine[i] = "PixelSizeX = " + strPixelSizeX;
                        }
                        else if (arrTxtLine[i].StartsWith("PixelSizeZ"))
                        {
                            string strPixelSizeY = _CurrentScanParam.DetImageParam.DPixelSizeY.ToString("r");
                            arrTxtLine[i] = "PixelSizeZ = " + strPixelSizeY;
                        }
                        // 投影数据
                        else if (arrTxtLine[i].StartsWith("ProjectionFileName"))
                        {
                            // The projection input is built from the scan's Acquired folder and
                            // written back into it under the name strImageDateForRecon.
                            string strAcquiredFolder = strSharedPath + "\\" + strReconCmUID + "\\Acquired";
                            // 转换数据
                            string imagePath = this.GetConvertAcqResData(strAcquiredFolder, strImageDateForRecon);
                            // If conversion fails, the line keeps its old value and the method
                            // returns false.
                            if (!string.IsNullOrEmpty(imagePath))
                            {
                                arrTxtLine[i] = "ProjectionFileName = " + imagePath;
                            }
                            else
                            {
                                isSucceeded = false;
                            }
                        }
                    }

                    // 将修改后的文件保存
                    File.WriteAllLines(strReconFile, arrTxtLine, Encoding.Default);
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from creating the result folder or looking up the
                // server path, lands here; lines changed before the failure are not saved, because
                // the file is written only after the loop.
                NovelLog.WriteLog(
                    Log4NetLevel.Fatal,
                    "NovelMedicalStation",
                    "NovelMPHStaticAcqActivity",
                    "Set fast recon param failed, error: {0}",
                    ex.Message);

                isSucceeded = false;
            }

            return isSucceeded;
        }

        /// <summary>
        /// 获取转换后的采集数据
        /// </summary>
        /// <param name="strImageDirPath"></param>
        /// <param name="strReconFileName">重建结果数据的名称</param>
        /// <returns>重建结果数据的路径（包含名称）</returns>
        public string GetConvertAcqResData(string strImageDirPath, string strReconFileName)
        {
            // There are two failure results: null for a missing or empty folder or an exception,
            // and an empty string when no pixel data is read or saving fails. SetFastReconParam
            // checks with IsNullOrEmpty, so it treats both as failure.
            string acqSaveFilePath = "";
            if (string.IsNullOrEmpty(strImageDirPath) || !Directory.Exists(strImageDirPath))
            {
                return null;
            }

            try
            {
                ImageDataInfo imageDataInfo = null;

                if (null != strImageDirPath && Directory.Exists(strImageDirPath))
                {
                    // Every file in the folder is passed on. The output file is written into this
                    // same folder, so it is among the files listed on a later call.
                    IList<string> dcmFileNameList = Directory.EnumerateFiles(strImageDirPath).ToList();

                    if (null != dcmFileNameList && 0 < dcmFileNameList.Count)
                    {
                        imageDataInfo = DicomDataHelper.GetAllImageDataIn1(dcmFileNameList);

                        // arrData is treated as one flat array of 16-bit values for all files,
                        // since it is passed as a List<UInt16>.
                        if (null != imageDataInfo && null != imageDataInfo.arrData && 0 != imageDataInfo.arrData.Length)
                        {
                            // 保存为bin文件
                            string reconResult_image_bin = strImageDirPath + "\\" + strReconFileName;
                            // convert ushort to float
                            List<float> reconInput_Float = new List<float>();
                            // If conversion fails, reconInput_Float is null, the ToArray call
                            // below throws, and the catch turns that into a null result.
                            this.ConvertUShortToFloatData(imageDataInfo.arrData.ToList(), out reconInput_Float);

                            bool isSuccess = this.SaveScanDataForRecon(reconResult_image_bin, reconInput_Float.ToArray());
                            if (isSuccess)
                            {
                                acqSaveFilePath = reconResult_image_bin;
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // 读取数据失败,error: {0}
                NovelLog.WriteLog(
                    Log4NetLevel.Fatal,
                    "NovelMedicalStation",
                    "NovelMPHStaticAcqActivity",
                    "Get convert acquire res data failed, error: {0}",
                    ex.Message);
                acqSaveFilePath = null;
            }

            return acqSaveFilePath;
        }

        /// <summary>
        /// 保存重建所需数据
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="imageDataArr"></param>
        /// <returns></returns>
        public bool SaveScanDataForRecon(string filename, float[] imageDataArr)
        {
            // Writes each value as 4 raw little-endian bytes with no header, so 1000 values give a
            // 4000-byte file; LoadDataFromReconRes reads back the same layout.
            bool isSucceeded = true;

            // 文件名或图像数据为Null，则退出
            if (string.IsNullOrEmpty(filename) || null == imageDataArr || 0 == imageDataArr.Length)
            {
                return false;
            }

            // Only IOException is handled below; other exceptions, such as
            // UnauthorizedAccessException, propagate to the caller.
            try
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                FileStream fs = File.Create(filename);
                BinaryWriter binWriter = new BinaryWriter(fs);
                foreach (var ss in imageDataArr)
                {
                    binWriter.Write(ss);
                }
                binWriter.Close();
                fs.Close();
            }
            catch (IOException ex)
            {
                // Save scan data fail, error: {0}
                NovelLog.WriteLog(
                        Log4NetLevel.Fatal,
                        "NovelMedicalStation",
                        "NovelMPHStaticAcqActivity",
                        "Save scan data for recon failed, error: {0}", ex.Message);

                isSucceeded = false;
            }

            return isSucceeded;
        }

        public bool GetConfigInfoFromCfgFile(string configFilePath,
                                                out UInt16 FrameNum,
                                                out float fVovelSizeX,
                                                out float fVovelSizeY,
                                                out float fVovelSizeZ,
                                                out int iVovelNumX,
                                                out int iVovelNumY,
                                                out int iVovelNumZ)
        {
            bool isSucceeded = true;

            // These defaults remain for keys absent from the file and when false is returned for a
            // missing path. A key that is present but unparseable gets 0 instead, because TryParse
            // writes 0 on failure.
            FrameNum = 1;
            fVovelSizeX = 4.0f;
            fVovelSizeY = 4.0f;
            fVovelSizeZ = 4.0f;
            iVovelNumX = 70;
            iVovelNumY = 70;
            iVovelNumZ = 50;

            try
            {
                if (string.IsNullOrEmpty(configFilePath) || !System.IO.File.Exists(configFilePath))
                {
                    return false;
                }

                StreamReader readerFile = new StreamReader(configFilePath, System.Text.Encoding.Default);
                string rowData;
                while ((rowData = readerFile.ReadLine()) != null)
                {
                    // Splitting "VovelSizeX = 2.5" on '=' gives key "VovelSizeX" and value "2.5".
                    // Lines without '=' are skipped, text after a second '=' is ignored, and key
                    // matching is exact and case-sensitive. float.TryParse uses the current
                    // culture's decimal separator.
                    string[] arrStrRow = rowData.Split('=');

                    if (null != arrStrRow && 1 < arrStrRow.Length)
                    {
                        if ("VovelSizeX" == arrStrRow[0].Trim())
                        {
                            float.TryParse(arrStrRow[1].Trim(), out fVovelSizeX);
                        }
                        else if ("VovelSizeY" == arrStrRow[0].Trim())
                        {
                            float.TryParse(arrStrRow[1].Trim(), out fVovelSizeY);
                        }
                        else if ("VovelSizeZ" == arrStrRow[0].Trim())
                        {
                            float.TryParse(arrStrRow[1].Trim(), out fVovelSizeZ);
                        }
                        else if ("FrameNum" == arrStrRow[0].Trim())
                        {
                            UInt16.TryParse(arrStrRow[1].Trim(), out FrameNum);
                        }
                        else if ("VovelNumX" == arrStrRow[0].Trim())
                        {
                            int.TryParse(arrStrRow[1].Trim(), out iVovelNumX);
                        }
                        else if ("VovelNumY" == arrStrRow[0].Trim())
                        {
                            int.TryParse(arrStrRow[1].Trim(), out iVovelNumY);
                        }
                        else if ("VovelNumZ" == arrStrRow[0].Trim())
                        {
                            int.TryParse(arrStrRow[1].Trim(), out iVovelNumZ);
                        }
                    }
                }
                readerFile.Close();
            }
            catch (EndOfStreamException ex)
            {
                // 读取结束,error: {0}
                NovelLog.WriteLog(
                        Log4NetLevel.Fatal,
                        "NovelMedicalStation",
                        "NovelMPHStaticAcqActivity",
                        "Get config info from file failed, stream error: {0}",
                        ex.Message);
            }
            catch (Exception ex)
            {
                // 读取配置文件失败,error: {0}
                NovelLog.WriteLog(
                    Log4NetLevel.Fatal,
                    "NovelMedicalStation",
                    "NovelMPHStaticAcqActivity",
                    "Get config info from file failed, error: {0}",
                    ex.Message);

                isSucceeded = false;
            }

            return isSucceeded;
        }

        public Novel3DModel.Novel3DVolumeModel Get3DModeData(UInt16 FrameNum, UInt16 width, UInt16 height, List<UInt16> reconRes_short)
        {
            UInt16 UInt16SizeofBit = 16;
            UInt16 k3DBlockSize = 16;
            Novel3DModel.Novel3DVolumeModel sc = null;

            // 获取3D模型数据
            try
            {
                sc = new Novel3DModel.Novel3DVolumeModel(width, height, FrameNum, UInt16SizeofBit, k3DBlockSize, false, true);
                // With FrameNum 0 the volume is returned without any frame being set.
                if (0 < FrameNum)
                {
                    int frameIndex = 0;
                    // If there are fewer values than frames, the length is 0; valuesInFrame starts
                    // at 1, so no frame is ever set.
                    int imageDataLength = reconRes_short.Count / FrameNum;
                    // Counts the values in imageData including the one just added; after a frame
                    // is stored it is reset to 0 and then incremented, so each frame starts again
                    // at 1.
                    int valuesInFrame = 1;

                    List<UInt16> imageData = new List<UInt16>();
                    foreach (UInt16 _frameData in reconRes_short)
                    {
                        imageData.Add(_frameData);
                        if (imageDataLength == valuesInFrame)
                        {
                            sc.SetImageData(imageData.ToArray(), frameIndex, true);
                            frameIndex++;
                            imageData.Clear();
                            valuesInFrame = 0;
                        }
                        valuesInFrame++;
                    }
                }
            }
            catch (Exception ex)
            {
                // 3D模型数据获取失败,error: {0}
                NovelLog.WriteLog(
                    Log4NetLevel.Fatal,
                    "NovelMedicalStation",
                    "NovelMPHStaticAcqActivity",
                    "Get 3D model data failed, error: {0}",
                    ex.Message);

                // Any failure, including one from SetImageData, discards the partly filled volume.
                sc = null;
            }

            return sc;
        }

        /// <summary>
        /// 将List浮点型数据转换为List无符号16位类型数据数组
        /// </summary>
        /// <param name="reconRes_Float"></param>
        /// <param name="reconRes_ushort"></param>
        public void ConvertFloatDataToUShort(List<float> reconRes_Float, out List<UInt16> reconRes_ushort, UInt16 PIX_MAX)
        {
            reconRes_ushort = new List<UInt16>();

            try
            {
                // fMax starts at 0, so negative values never become the maximum.
                float fMax = 0.0f;
                foreach (var temp in reconRes_Float)
                {
                    if (fMax < temp)
                    {
                        fMax = temp;
                    }
                }
                // Input with no value above zero gives zeros.
                if (0.0f < fMax)
                {
                    foreach (var item in reconRes_Float)
                    {
                        // Scales so that fMax maps to 65535, rounds up, then caps at PIX_MAX.
                        // Example: with fMax 10 and PIX_MAX 4095, the value 5 gives ceil(32767.5)
                        // = 32768, capped to 4095, and 0.001 gives ceil(6.5535) = 7.
                        UInt16 itemValue = (UInt16)(Math.Ceiling(item * 65535.0f / fMax));
                        UInt16 itemFlagValue = itemValue < PIX_MAX ? itemValue : PIX_MAX;
                        reconRes_ushort.Add(itemFlagValue);
                    }
                }
                else
                {
                    reconRes_ushort.AddRange(new UInt16[reconRes_Float.Count]);
                }
            }
            catch (Exception ex)
            {
                // Convert float to ushort fail, error: {0}
                NovelLog.WriteLog(
                        Log4NetLevel.Fatal,
                        "NovelMedicalStation",
                        "NovelMPHStaticAcqActivity",
                        "Convert float data to us failed, error: {0}", ex.Message);
                // On failure the out list is null, not empty.
                reconRes_ushort = null;
            }

            return;
        }

        /// <summary>
        /// 将获取投影的数据转换为浮点型数据
        /// </summary>
        /// <param name="acqRes_ushort"></param>
        /// <param name="reconInput_Float"></param>
        public void ConvertUShortToFloatData(List<UInt16> acqRes_ushort, out List<float> reconInput_Float)
        {
            reconInput_Float = new List<float>();
            try
            {
                foreach (var item in acqRes_ushort)
                {
                    // Every UInt16 value is exact in float, which holds integers up to 2^24, so
                    // nothing is lost here.
                    reconInput_Float.Add(item);
                }
            }
            catch (Exception ex)
            {
                // Convert us to float fail, error: {0}
                NovelLog.WriteLog(
                        Log4NetLevel.Fatal,
                        "NovelMedicalStation",
                        "NovelMPHStaticAcqActivity",
                        "Convert us data to float failed, error: {0}", ex.Message);
                reconInput_Float = null;
            }
        }

        public void ConvertByteDataToUShort(byte[] reconRes_byte, out List<UInt16> reconRes_ushort)
        {
            // An empty array gives null rather than an empty list. A null array goes to the else
            // branch, where reading its Length throws and the catch also sets null.
            if (null != reconRes_byte && 0 == reconRes_byte.Length)
            {
                reconRes_ushort = null;
            }
            else
            {
                reconRes_ushort = new List<UInt16>();
                try
                {
                    byte[] arrTemp = new byte[2];
                    // Bytes are paired in order, and the i + 1 < Length test drops a trailing odd
                    // byte. BitConverter uses the machine's byte order, so on little-endian
                    // hardware {0x34, 0x12} gives 0x1234.
                    for (int i = 0; i + 1 < reconRes_byte.Length; i += 2)
                    {
                        arrTemp[0] = reconRes_byte[i];
                        arrTemp[1] = reconRes_byte[i + 1];
                        UInt16 usTemp = BitConverter.ToUInt16(arrTemp, 0);
                        reconRes_ushort.Add(usTemp);
                    }
                }
                catch (Exception ex)
                {
                    // 转换失败,error: {0}
                    NovelLog.WriteLog(
                            Log4NetLevel.Fatal,
                            "NovelMedicalStation",
                            "ConvertByteDataToUShort",
                            "Convert byte data to ushort failed, error: {0}", ex.Message);
                    reconRes_ushort = null;
                }
            }
        }

        /// <summary>
        /// 加载重建结果
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public void LoadDataFromReconRes(string filePath, out List<float> readFile)
        {
            // A missing file or empty path gives an empty list, not null.
            readFile = new List<float>();

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }

            using (BinaryReader getData_br = new BinaryReader(File.Open(filePath, FileMode.Open, FileAccess.Read)))
            {
                try
                {
                    // Reads 4-byte floats until ReadSingle throws EndOfStreamException, which is
                    // how this loop normally ends and is always logged. One to three leftover
                    // bytes at the end are dropped, and exceptions other than end of stream reach
                    // the caller.
                    while (true)
                    {
                        readFile.Add(getData_br.ReadSingle());
                    }
                }
                catch (EndOfStreamException ex)
                {
                    // 文件结尾,error: {0}
                    NovelLog.WriteLog(
                        Log4NetLevel.Fatal,
                        "NovelMedicalStation",
                        "NovelMPHStaticAcqActivity",
                        "Load data from recon res failed, error: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// 重建状态改变回调
        /// </summary>
        /// <param name="iProcess"></param>
        /// <param name="iReconState"></param>
        public void OnReconStateChangeEvent(int iProcess, int iReconState)
        {
            try
            {
                // Locking on this serialises callbacks with each other and with any other code
                // that locks this instance, so FastReconComplateAction is never run twice at once
                // from here.
                lock (this)
                {
                    // Only state 9 has an effect. States 1-3 and 5-8 are accepted and ignored, any
                    // other value such as 4 falls through, and iProcess is not used.
                    if (1 == iReconState)
                    {
                        // nothing
                    }
                    else if (2 == iReconState
                        || 3 == iReconState
                        || 5 == iReconState
                        || 6 == iReconState
                        || 7 == iReconState
                        || 8 == iReconState)
                    {
                        // nothing
                    }
                    else if (9 == iReconState)
                    {
                        // If no handler is attached, Invoke throws NullReferenceException, which
                        // is logged below; no exception leaves this method back into the native
                        // caller.
                        FastReconComplateAction.Invoke();
                    }

                }
            }
            catch (Exception ex)
            {
                NovelLog.WriteLog(
                        Log4NetLevel.Fatal,
                        "NovelMedicalStation",
                        "OnReconStateChangeEvent",
                        "OnReconStateChangeEvent catch ex is: {0}",
                        ex.Message);
            }

            return;
        }
    }
}
