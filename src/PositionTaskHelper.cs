/*
 * Wraps a native positioning library behind one lazily created shared instance and prepares the
 * files and data that library reads. Long calculations are handed to a task manager that the
 * constructor sets to run one task at a time on a single thread. Stop, pause and continue go
 * straight to the native library on the caller's thread. Results come back through
 * PositionGetOutput as named floats. Around this, the class builds the NM-to-CT registration
 * matrix string, rewrites the key = value lines of the CT and NM positioning INI files, turns a
 * folder of CT DICOM files into a rescaled float volume saved for reconstruction, and keeps
 * per-activity copies of an XML location-parameter template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Novel.CommonUtil;
using NovelBase;
using NovelBase.NovelNetConnector;
using NovelBase.NovelUtilityHelper;
using NovelImageObjectNS;
using NovelLogManagement;
using NovelMedicalPlatformConfigNS;
using NovelSPECTAcqDefine;
using MPHRecon;
using MPHReconModule;
using Novel3DModel;
using Dicom;

namespace NovelReconManagerBus
{
    /// <summary>
    /// Reached only through Instance, because the constructor is private; the task manager it sets
    /// up is shared by every calculation started here.
    /// </summary>
    public class PositionTaskHelper
    {
        /// <summary>
        /// Stays null until Instance is first read; after that it always refers to the same object.
        /// </summary>
        private static PositionTaskHelper _instance;
        /// <summary>
        /// Guards the creation of _instance so that threads racing on the first read build only one
        /// object.
        /// </summary>
        private readonly static object lockObj = new object();
        /// <summary>
        /// Runs once, so the static m_PositionTaskManager is assigned once, and only after Instance
        /// has first been read.
        /// </summary>
        private PositionTaskHelper()
        {
            // A new request does not cancel the calculation already running, and at most one task
            // runs at a time.
            m_PositionTaskManager = new CommonTaskManager
            {
                //不自动取消之前任务
                AutoCancelPreviousTask = false,
                //使用单线程任务
                UseSingleThread = true,
                //最多运行一个任务
                TaskMaxRunNum = 1
            };

        }

        public static PositionTaskHelper Instance
        {
            get
            {
                // The outer check skips the lock on every later read. The inner check stops a
                // second thread that also passed the outer check from building another object.
                if (_instance == null)
                {
                    lock (lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new PositionTaskHelper();
                        }
                    }
                }
                return _instance;
            }
        }

        #region 定位算法专用

        /// <summary>
        /// Sets up the native positioning interface. UnInitializePositionCalculate is its
        /// counterpart.
        /// </summary>
        public  void InitPositionCalculate()
        {
            InitPositionInterface();
            // GC.KeepAlive only marks the task manager as reachable up to this call. It has the
            // same effect wherever it appears below.
            GC.KeepAlive(m_PositionTaskManager);
        }

        /// <summary>
        /// Releases the native interface set up by InitPositionCalculate.
        /// </summary>
        public void UnInitializePositionCalculate()
        {
            UnInitializePositionInterface();
        }

        const int MPHLocatParLength = 72;

        /// <summary>
        ///  定位初始化算法
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool InitPositionInterface();

        /// <summary>
        /// 释放定位算法接口
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool UnInitializePositionInterface();

        /// <summary>
        /// 开始定位算法
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool PositionCalculate(bool bIsNM);

        /// <summary>
        /// 暂停计算
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool PositionPause();



        /// <summary>
        /// 停止计算
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool PositionStop();


        /// <summary>
        /// 恢复工作
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool PositionContinue();


        /// <summary>
        /// 设置为空闲状态
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool PositionIdle();


        /// <summary>
        /// 返回当前是否处于暂停状态
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool IsPositionPaused();


        /// <summary>
        /// 输出定位结果
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern bool GetPositionOutput(ref float fPos_R,
                                             ref float fPos_X1,
                                             ref float fPos_Y1,
                                             ref float fPos_A1,
                                             ref float fPos_X2,
                                             ref float fPos_Y2,
                                             ref float fPos_A2,
                                             ref float fPos_Z1,
                                             ref float fPos_H,
                                             ref float fPos_Heart_X,
                                             ref float fPos_Heart_Y,
                                             ref float fPos_Heart_Z);

        /// <summary>
        /// 释放定位资源
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool PositionRelease();

        /// <summary>
        /// 按参数开始定位计算
        /// </summary>
        /// <returns></returns>
        [DllImport(@"NovelPositionInterfaced.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool PositionCalculateByParam(float fPos_R,
                                             float fPos_X1,
                                             float fPos_Y1,
                                             float fPos_A1,
                                             float fPos_X2,
                                             float fPos_Y2,
                                             float fPos_A2,
                                             float fPos_Z1,
                                             float fPos_H,
                                             float fPos_Heart_X,
                                             float fPos_Heart_Y,
                                             float fPos_Heart_Z,
                                             float fPos_VOI_X,
                                             float fPos_VOI_Y,
                                             float fPos_VOI_Z,
                                             float fSize_VOI_X,
                                             float fSize_VOI_Y,
                                             float fSize_VOI_Z);

        /// <summary>
        /// Static, but assigned in the private constructor. It is the single queue that both start
        /// methods submit their native calls to.
        /// </summary>
        public static CommonTaskManager m_PositionTaskManager = null;

        /// <summary>
        /// 开始定位
        /// </summary>
        /// <param name="bIsNM"></param>
        public async void StartPositionCalculate(bool bIsNM)
        {
            // Because the method is async void, the caller gets control back at this await. The
            // caller cannot wait for, or see the result of, the calculation. The native bool
            // result is discarded, and the lambda returns 0 only to satisfy Run<int>.
            await m_PositionTaskManager.Run<int>
                                                  (() =>
                                                  {

                                                      // The native call runs inside the task submitted to
                                                      // the shared task manager, not directly on the
                                                      // caller's thread.
                                                      PositionCalculate(bIsNM);
                                                      GC.KeepAlive(m_PositionTaskManager);
                                                      return 0;
                                                  });
            GC.KeepAlive(m_PositionTaskManager);
        }

        /// <summary>
        /// 停止定位
        /// </summary>
        public void StopPositionCalculate()
        {
            // Not queued through the task manager, so it is not held back behind a calculation the
            // manager is running.
            PositionStop();
            GC.KeepAlive(m_PositionTaskManager);
        }

        /// <summary>
        /// 暂停定位
        /// </summary>
        public void PausePositionCalculate()
        {
            // Like stop, this goes straight to the native library instead of through the task
            // queue.
            PositionPause();
            GC.KeepAlive(m_PositionTaskManager);
        }

        /// <summary>
        /// 恢复定位
        /// </summary>
        public void ContinuePositionCalculate()
        {
            // Counterpart of PausePositionCalculate; it is also called directly rather than
            // queued.
            PositionContinue();
            GC.KeepAlive(m_PositionTaskManager);
           
        }

        /// <summary>
        /// Reads the twelve native output values and adds each under its parameter name.
        /// Dictionary.Add throws on a duplicate key, so the dictionary passed in must not already
        /// hold any of these names, for example from an earlier call.
        /// </summary>
        public void PositionGetOutput(Dictionary<string, float> positionResList, ref int bufferLength)
        {
            // The values start at zero because ref arguments must be definitely assigned before
            // the call.
            float fPos_R = 0f;
            float fPos_X1 = 0f;
            float fPos_Y1 = 0f;
            float fPos_A1 = 0f;
            float fPos_X2 = 0f;
            float fPos_Y2 = 0f;
            float fPos_A2 = 0f;
            float fPos_Z1 = 0f;
            float fPos_H = 0f;
            float fPos_Heart_X = 0f;
            float fPos_Heart_Y = 0f;
            float fPos_Heart_Z = 0f;

            // The native side writes through the twelve references. Their order must match the
            // native parameter order exactly.
            GetPositionOutput(ref fPos_R, ref fPos_X1, ref fPos_Y1, ref fPos_A1,
                              ref fPos_X2, ref fPos_Y2, ref fPos_A2, ref fPos_Z1, ref fPos_H,
                              ref fPos_Heart_X, ref fPos_Heart_Y, ref fPos_Heart_Z);
            // Each key is the native parameter's own name, so callers can look results up by the
            // same names.
            positionResList.Add("fPos_R", fPos_R);
            positionResList.Add("fPos_X1", fPos_X1);
            positionResList.Add("fPos_Y1", fPos_Y1);
            positionResList.Add("fPos_A1", fPos_A1);
            positionResList.Add("fPos_X2", fPos_X2);
            positionResList.Add("fPos_Y2", fPos_Y2);
            positionResList.Add("fPos_A2", fPos_A2);
            positionResList.Add("fPos_Z1", fPos_Z1);
            positionResList.Add("fPos_H", fPos_H);
            positionResList.Add("fPos_Heart_X", fPos_Heart_X);
            positionResList.Add("fPos_Heart_Y", fPos_Heart_Y);
            positionResList.Add("fPos_Heart_Z", fPos_Heart_Z);
            GC.KeepAlive(m_PositionTaskManager);
        }

        /// <summary>
        /// inputParam must be a List&lt;float&gt; of exactly 18 items. Items 0 to 11 follow the
        /// same order as the twelve output values. Items 12 to 14 go to the VOI X/Y/Z parameters
        /// and items 15 to 17 to the VOI size parameters. Anything else is ignored without an
        /// error.
        /// </summary>
        public async void StartPositionByParam(object inputParam)
        {
            await m_PositionTaskManager.Run<int>
                                                 (() =>
                                                 {

                                                     // An 'as' cast yields null for any other type, so a
                                                     // float[] or List<double> is ignored just like a
                                                     // wrong item count.
                                                     List<float> tmpPositionParamSetList = inputParam as List<float>;
                                                     if (tmpPositionParamSetList != null && tmpPositionParamSetList.Count == 18)
                                                     {
                                                         PositionCalculateByParam(tmpPositionParamSetList[0],
                                                                                  tmpPositionParamSetList[1],
                                                                                  tmpPositionParamSetList[2],
                                                                                  tmpPositionParamSetList[3],
                                                                                  tmpPositionParamSetList[4],
                                                                                  tmpPositionParamSetList[5],
                                                                                  tmpPositionParamSetList[6],
                                                                                  tmpPositionParamSetList[7],
                                                                                  tmpPositionParamSetList[8],
                                                                                  tmpPositionParamSetList[9],
                                                                                  tmpPositionParamSetList[10],
                                                                                  tmpPositionParamSetList[11],

                                                                                  tmpPositionParamSetList[12],
                                                                                  tmpPositionParamSetList[13],
                                                                                  tmpPositionParamSetList[14],
                                                                                  tmpPositionParamSetList[15],
                                                                                  tmpPositionParamSetList[16],
                                                                                  tmpPositionParamSetList[17]);
                                                     }
                                                     GC.KeepAlive(m_PositionTaskManager);

                                                     return 0;
                                                 });
            GC.KeepAlive(m_PositionTaskManager);
        }
        #endregion

        /// <summary>
        /// 获取NM2CT的registrationmatrix
        /// </summary>
        /// <returns></returns>
        public string GetNM2CTRegistrationMatrix(NmScanEntireProtoParam _CurrentScanParam)
        {
            // The empty string is what the caller gets if anything below throws.
            string strRegistrationMatrix = "";
            try
            {
                // Any null reference along this chain throws here and is caught below.
                string strCollMode = _CurrentScanParam.DetImageParam.StrCollName;
                // A non-empty name that is not one of the four known collimators falls back to
                // LEHR. For example, "ABC" becomes "LEHR". A null name makes StartsWith throw,
                // which is caught, so the method returns "".
                if (!string.IsNullOrEmpty(strCollMode) &&
                    strCollMode.CompareTo("LEHR") != 0 &&
                    strCollMode.CompareTo("LEGP") != 0 &&
                    strCollMode.CompareTo("HEGP") != 0 &&
                    strCollMode.CompareTo("MPH") != 0)
                {
                    strCollMode = "LEHR";
                }

                // Of the names that reach this point, only HEGP starts with "H" and gives type 2.
                // Every other name, including an empty one, gives type 0.
                int imageType = 0;
                if (strCollMode.StartsWith("H"))
                {
                    imageType = 2;
                }

                // The numeric detector mode becomes the letter code that the calibration lookup
                // expects.
                long lDetectorMode = _CurrentScanParam.ScanLocationParam.NDetectorMode;
                string strDetectorModel = GetDetectorMode(lDetectorMode);

                Novel_REG_CalibrationHelper calibrationHelper = new Novel_REG_CalibrationHelper();
                // The lookup is keyed by image type, detector letter and collimator name. A null
                // result falls through to the identity matrix.
                Novel_REG_CalibrationHelper.REGMatrixParam tmpREGParam = calibrationHelper.Get_REGMatrixParam(imageType, strDetectorModel, strCollMode);
                if (tmpREGParam != null)
                {
                    // Sixteen values in rows of four: each of the first three rows holds three
                    // values followed by TX, TY or TZ, and the last row holds Default1 to
                    // Default4. The "r" round-trip format keeps full precision.
                    strRegistrationMatrix = tmpREGParam.X1.ToString("r") + "," + tmpREGParam.Y1.ToString("r") + "," + tmpREGParam.Z1.ToString("r") + "," + tmpREGParam.TX.ToString("r") + ","
                                            + tmpREGParam.X2.ToString("r") + "," + tmpREGParam.Y2.ToString("r") + "," + tmpREGParam.Z2.ToString("r") + "," + tmpREGParam.TY.ToString("r") + ","
                                            + tmpREGParam.X3.ToString("r") + "," + tmpREGParam.Y3.ToString("r") + "," + tmpREGParam.Z3.ToString("r") + "," + tmpREGParam.TZ.ToString("r") + ","
                                            + tmpREGParam.Default1.ToString("r") + "," + tmpREGParam.Default2.ToString("r") + "," + tmpREGParam.Default3.ToString("r") + "," + tmpREGParam.Default4.ToString("r");
                }
                else
                {
                    // The fallback is the 4x4 identity written in the same 16-value, row-by-row
                    // layout.
                    strRegistrationMatrix = "1.00,0.00,0.00,0.00,0.00,1.00,0.00,0.00,0.00,0.00,1.00,0.00,0.00,0.00,0.00,1.00";
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller receives whatever string
                // was assigned before the failure, normally "".
                NovelLog.WriteLog(Log4NetLevel.Error, "NovelMedicalStation",
                                 "GetNM2CTRegistrationMatrix", "GetNM2CTRegistrationMatrix catch ex, error: {0}", ex.Message);
            }
            return strRegistrationMatrix;
        }

        /// <summary>
        /// 获取探头的模式
        /// </summary>
        /// <returns></returns>
        public string GetDetectorMode(Int64 lDetMode)
        {
            // Maps 0 to "H", 1 to "L" and 2 to "V". Any other value returns "", which is then
            // passed on to the calibration lookup unchanged.
            string strDetectorModel = "";
            switch (lDetMode)
            {
                case 0:
                    strDetectorModel = "H";
                    break;
                case 1:
                    strDetectorModel = "L";
                    break;
                case 2:
                    strDetectorModel = "V";
                    break;
                default:
                    break;
            }

            return strDetectorModel;
        }

        /// <summary>
        /// 设置MPH定位参数文件->CT采集位置定位
        /// </summary>
        public bool SetMPHPositionParam_CT(NovelSPECTAcqDefine.NovelMPHDataDefine.MPHPositionParamDefine _PositionParam)
        {
            // Stays true unless an exception is caught. A missing INI file also returns true, with
            // nothing written.
            bool bRes = true;
            try
            {
                // The path built from the application base is replaced by the bare file name on
                // the line after next. That relative name is resolved against the process's
                // current directory.
                string strApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
                string strMPHFileName = strApplicationRootPath + "\\" + "MPHAcqAutoPostionParFile.ini";
                strMPHFileName = "MPHAcqAutoPostionParFile-CT.ini";
                // Without an existing file there is nothing to update. This method never creates
                // the file.
                if (File.Exists(strMPHFileName))
                {
                    string strCmdUID = _PositionParam.NCmdUID;
                    string strServerPath = NetworkConnection.GetServerPath();
                    //写入一个文件
                    string[] lines = File.ReadAllLines(strMPHFileName, Encoding.Default);
                    //先读取该文件下的所有行，然后进行修改
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Empty lines are written back unchanged.
                        if (!string.IsNullOrEmpty(lines[i]))
                        {
                            // Keys are matched by prefix, and only the first matching branch
                            // applies. A line such as "PatientPositionX = 3" would also be
                            // rewritten as PatientPosition. A line that starts with a comment
                            // character matches nothing.
                            if (lines[i].StartsWith("PatientPosition"))
                            {
                                // Stays null for any position other than supine or prone. String
                                // concatenation turns null into nothing, so the line becomes
                                // "PatientPosition = ".
                                string strPatientPosition = null;
                                if (_PositionParam.ePatientPosType == NovelScanLocationParam.NovelPatientPositionType.NovelSupine)
                                {
                                    strPatientPosition = "0";
                                }
                                else if (_PositionParam.ePatientPosType == NovelScanLocationParam.NovelPatientPositionType.NovelProne)
                                {
                                    strPatientPosition = "1";
                                }

                                // The whole line is replaced, so any trailing text after the value
                                // on the original line is lost.
                                lines[i] = "PatientPosition" + " = " + strPatientPosition;
                            }
                            else if (lines[i].StartsWith("PatientOrientation"))
                            {
                                // Any orientation other than the two checked leaves this null,
                                // which is written as an empty value.
                                string strPatientOrientation = null;
                                if (_PositionParam.ePatientOrienType == NovelScanLocationParam.NovelPatientOrientationType.NoveHFS)
                                {
                                    strPatientOrientation = "0";
                                }
                                else if (_PositionParam.ePatientOrienType == NovelScanLocationParam.NovelPatientOrientationType.NoveFFS)
                                {
                                    strPatientOrientation = "1";
                                }

                                lines[i] = "PatientOrientation" + " = " + strPatientOrientation;
                            }
                            else if (lines[i].StartsWith("HeartPostion"))
                            {
                                // The heart side is written as 1 for right and 0 otherwise.
                                if (_PositionParam.bIsRightHeart)
                                {
                                    lines[i] = "HeartPostion = 1";
                                }
                                else
                                {
                                    lines[i] = "HeartPostion = 0";
                                }
                            }
                            else if (lines[i].StartsWith("MPHPostionUseReconImage"))
                            {
                                // The CT variant always sets 1, so the native side reads the
                                // reconstructed image file given below. The NM variant sets 0.
                                lines[i] = "MPHPostionUseReconImage = 1";
                            }
                            else if (lines[i].StartsWith("ReconImageFilePath"))
                            {
                                // The CT variant writes the caller's path as given. The NM variant
                                // first copies the data and rewrites the path.
                                lines[i] = "ReconImageFilePath" + " = " + _PositionParam.ReconImageFilePath;
                            }
                            else if (lines[i].StartsWith("ReconImagDataOffSet"))
                            {
                                lines[i] = "ReconImagDataOffSet" + " = " + _PositionParam.ReconImagDataOffSet;
                            }
                            else if (lines[i].StartsWith("ReconImageDimSizeX"))
                            {
                                // Voxel counts use the default integer formatting.
                                lines[i] = "ReconImageDimSizeX" + " = " + _PositionParam.iVovelNumX.ToString();
                            }
                            else if (lines[i].StartsWith("ReconImageDimSizeY"))
                            {
                                lines[i] = "ReconImageDimSizeY" + " = " + _PositionParam.iVovelNumY.ToString();
                            }
                            else if (lines[i].StartsWith("ReconImageDimSizeZ"))
                            {
                                lines[i] = "ReconImageDimSizeZ" + " = " + _PositionParam.iVovelNumZ.ToString();
                            }
                            else if (lines[i].StartsWith("ReconImagePixelSpacingX"))
                            {
                                // The "r" round-trip format keeps the full float precision of the
                                // voxel sizes.
                                lines[i] = "ReconImagePixelSpacingX" + " = " + _PositionParam.fVovelSizeX.ToString("r");
                            }
                            else if (lines[i].StartsWith("ReconImagePixelSpacingY"))
                            {
                                lines[i] = "ReconImagePixelSpacingY" + " = " + _PositionParam.fVovelSizeY.ToString("r");
                            }
                            else if (lines[i].StartsWith("ReconImagePixelSpacingZ"))
                            {
                                lines[i] = "ReconImagePixelSpacingZ" + " = " + _PositionParam.fVovelSizeZ.ToString("r");
                            }
                            else if (lines[i].StartsWith("NM2CTRegistrationMatrix"))
                            {
                                // Expected in the 16-value comma-separated form that
                                // GetNM2CTRegistrationMatrix produces.
                                lines[i] = "NM2CTRegistrationMatrix" + " = " + _PositionParam.NM2CTRegistrationMatrix;
                            }
                            else if (lines[i].StartsWith("RealTimePostionAxisValueIn"))
                            {
                                lines[i] = "RealTimePostionAxisValueIn" + " = " + _PositionParam.RealTimePostionAxisValueIn;
                            }
                            else if (lines[i].StartsWith("CT_VOICenter"))
                            {
                                lines[i] = "CT_VOICenter" + " = " + _PositionParam.CT_VOICenter;
                            }
                            else if (lines[i].StartsWith("CT_VOISize"))
                            {
                                lines[i] = "CT_VOISize" + " = " + _PositionParam.CT_VOISize;
                            }
                        }
                    }
                    // The file is rewritten only at the end, so an exception while reading or
                    // editing the lines leaves the file unchanged.
                    File.WriteAllLines(strMPHFileName, lines, Encoding.Default);
                }
            }
            catch (Exception ex)
            {
                // Any file or data error is logged and reported as false rather than thrown.
                NovelLog.WriteLog(Log4NetLevel.Error, "NovelMedicalStation",
                                  "NovelMPHStaticAcqActivity", "Set MPH position param failed, error: {0}", ex.Message);
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Clears a configured folder, copies the reconstruction file into it and returns the
        /// copy's path with doubled separators. Exceptions are not caught here. They reach the
        /// caller, and SetMPHPositionParam_NM turns them into false.
        /// </summary>
        private string GetReconImageFilePath(string reconResFile, string reconResultData)
        {
            string strReconImagInFilePath = null;
            // The configured path is appended directly to the application base with no separator
            // added, so the configured value must be written relative to that base.
            strReconImagInFilePath = NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\NMReconResFilePath");
            string ApplicationPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            strReconImagInFilePath = ApplicationPath + strReconImagInFilePath;

            //目标影像文件夹不存在，则新建文件夹，否则，清空数据
            if (!Directory.Exists(strReconImagInFilePath))
            {
                // A new folder has nothing to clear.
                Directory.CreateDirectory(strReconImagInFilePath);
            }
            else
            {
                // Directory.GetFiles lists only the top level, so subfolders and their contents
                // survive.
                string[] files = Directory.GetFiles(strReconImagInFilePath);
                if (files.Length > 0)
                {
                    foreach (var item in files)
                    {
                        File.Delete(item);
                    }

                }
            }
            // The result name is appended without a separator, so the configured folder path or
            // the name itself has to supply one.
            strReconImagInFilePath += reconResultData;

            // File.Copy here does not overwrite. The folder was just emptied, so a clash can only
            // come from reconResultData naming a subfolder or from a concurrent writer.
            File.Copy(reconResFile, strReconImagInFilePath);

            // The loop below rejoins the path's parts with @"\\", which is two literal
            // backslashes. For example, C:\a\b.dat becomes C:\\a\\b.dat. An empty part, from a
            // doubled or trailing separator, adds another pair.
            string strCTDataReadPath = null;

            string[] splitValues = strReconImagInFilePath.Split('\\');
            for (int i = 0; i < splitValues.Length; i++)
            {
                if (i == 0)
                {
                    strCTDataReadPath = splitValues[0];
                }
                else
                {
                    strCTDataReadPath = strCTDataReadPath + @"\\" + splitValues[i];
                }
            }
            return strCTDataReadPath;
        }

        /// <summary>
        /// 设置MPH定位参数文件->采集时刻实时定位
        /// </summary>
        public bool SetMPHPositionParam_NM(NovelSPECTAcqDefine.NovelMPHDataDefine.MPHPositionParamDefine _PositionParam)
        {
            // Same edit as the CT variant except for two keys. MPHPostionUseReconImage becomes 0,
            // and ReconImageFilePath goes through GetReconImageFilePath, which clears a folder and
            // copies files.
            bool bRes = true;
            try
            {
                // A relative name, resolved against the process's current directory.
                string strMPHFileName = "MPHAcqAutoPostionParFile-NM.ini";
                if (File.Exists(strMPHFileName))
                {
                    string strCmdUID = _PositionParam.NCmdUID;
                    // These two values are read but do not take part in the edit below.
                    string strServerPath = NetworkConnection.GetServerPath();
                    //写入一个文件
                    string[] lines = File.ReadAllLines(strMPHFileName, Encoding.Default);
                    //先读取该文件下的所有行，然后进行修改
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(lines[i]))
                        {
                            if (lines[i].StartsWith("PatientPosition"))
                            {
                                string strPatientPosition = null;
                                if (_PositionParam.ePatientPosType == NovelScanLocationParam.NovelPatientPositionType.NovelSupine)
                                {
                                    strPatientPosition = "0";
                                }
                                else if (_PositionParam.ePatientPosType == NovelScanLocationParam.NovelPatientPositionType.NovelProne)
                                {
                                    strPatientPosition = "1";
                                }

                                lines[i] = "PatientPosition" + " = " + strPatientPosition;
                            }
                            else if (lines[i].StartsWith("PatientOrientation"))
                            {
                                string strPatientOrientation = null;
                                if (_PositionParam.ePatientOrienType == NovelScanLocationParam.NovelPatientOrientationType.NoveHFS)
                                {
                                    strPatientOrientation = "0";
                                }
                                else if (_PositionParam.ePatientOrienType == NovelScanLocationParam.NovelPatientOrientationType.NoveFFS)
                                {
                                    strPatientOrientation = "1";
                                }

                                lines[i] = "PatientOrientation" + " = " + strPatientOrientation;
                            }
                            else if (lines[i].StartsWith("HeartPostion"))
                            {
                                if (_PositionParam.bIsRightHeart)
                                {
                                    lines[i] = "HeartPostion = 1";
                                }
                                else
                                {
                                    lines[i] = "HeartPostion = 0";
                                }
                            }
                            else if (lines[i].StartsWith("MPHPostionUseReconImage"))
                            {
                                // The NM variant always sets 0 here, the opposite of the CT
                                // variant.
                                lines[i] = "MPHPostionUseReconImage = 0";
                            }
                            else if (lines[i].StartsWith("ReconImageFilePath"))
                            {
                                // The folder clearing and copying happen only when the file
                                // contains a ReconImageFilePath line, and again for each such
                                // line. A failure inside the copy makes the whole method return
                                // false before anything is written.
                                lines[i] = "ReconImageFilePath" + " = " + GetReconImageFilePath(_PositionParam.strReconResFolderPath + @"\recon.dat", _PositionParam.RECON_RESULT_DATA);
                            }
                            else if (lines[i].StartsWith("ReconImagDataOffSet"))
                            {
                                lines[i] = "ReconImagDataOffSet" + " = " + _PositionParam.ReconImagDataOffSet;
                            }
                            else if (lines[i].StartsWith("ReconImageDimSizeX"))
                            {
                                lines[i] = "ReconImageDimSizeX" + " = " + _PositionParam.iVovelNumX.ToString();
                            }
                            else if (lines[i].StartsWith("ReconImageDimSizeY"))
                            {
                                lines[i] = "ReconImageDimSizeY" + " = " + _PositionParam.iVovelNumY.ToString();
                            }
                            else if (lines[i].StartsWith("ReconImageDimSizeZ"))
                            {
                                lines[i] = "ReconImageDimSizeZ" + " = " + _PositionParam.iVovelNumZ.ToString();
                            }
                            else if (lines[i].StartsWith("ReconImagePixelSpacingX"))
                            {
                                lines[i] = "ReconImagePixelSpacingX" + " = " + _PositionParam.fVovelSizeX.ToString("r");
                            }
                            else if (lines[i].StartsWith("ReconImagePixelSpacingY"))
                            {
                                lines[i] = "ReconImagePixelSpacingY" + " = " + _PositionParam.fVovelSizeY.ToString("r");
                            }
                            else if (lines[i].StartsWith("ReconImagePixelSpacingZ"))
                            {
                                lines[i] = "ReconImagePixelSpacingZ" + " = " + _PositionParam.fVovelSizeZ.ToString("r");
                            }
                            else if (lines[i].StartsWith("NM2CTRegistrationMatrix"))
                            {
                                lines[i] = "NM2CTRegistrationMatrix" + " = " + _PositionParam.NM2CTRegistrationMatrix;
                            }
                            else if (lines[i].StartsWith("RealTimePostionAxisValueIn"))
                            {
                                lines[i] = "RealTimePostionAxisValueIn" + " = " + _PositionParam.RealTimePostionAxisValueIn;
                            }
                            else if (lines[i].StartsWith("CT_VOICenter"))
                            {
                                lines[i] = "CT_VOICenter" + " = " + _PositionParam.CT_VOICenter;
                            }
                            else if (lines[i].StartsWith("CT_VOISize"))
                            {
                                lines[i] = "CT_VOISize" + " = " + _PositionParam.CT_VOISize;
                            }
                        }
                    }
                    File.WriteAllLines(strMPHFileName, lines, Encoding.Default);
                }
            }
            catch (Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.Error, "NovelMedicalStation",
                                   "NovelMPHStaticAcqActivity", "Set MPH position param failed, error: {0}", ex.Message);
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// 转换Dicom格式的CT data数据--MPH
        /// </summary>
        /// <returns></returns>
        public string ConvertCTDcmToRawData(out List<float> CTDataList, ref Dictionary<string, string> CTAcqInfoDictionary)
        {
            // Returns null, with CTDataList null, when the folder is missing or empty, when no
            // instance opens, or when saving fails. The output file is written inside the DICOM
            // folder itself.
            CTDataList = null;
            string convertResFilePath = null;
            string CTDicomFolderPath = NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\CTSystemConfig\\CTDICOMFilePath");
            string ApplicationPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // The base path loses its last character, normally the trailing separator, so the
            // configured path must begin with its own separator.
            ApplicationPath = ApplicationPath.Substring(0, ApplicationPath.Length - 1);
            CTDicomFolderPath = ApplicationPath + CTDicomFolderPath;

            if (Directory.Exists(CTDicomFolderPath))
            {
                string[] dcmPaths = Directory.GetFiles(CTDicomFolderPath);
                if (dcmPaths.Length > 0)
                {
                    List<NovelInstance> instances_tmp = new List<NovelInstance>();
                    List<NovelInstance> ctInsList = new List<NovelInstance>();
                    foreach (var dcmPath in dcmPaths)
                    {
                        // Every file in the folder is opened, and whatever the temporary list
                        // holds after each call is added to the combined list.
                        NovelStudyTree.Instance().OpenDicomFile(dcmPath, ref instances_tmp);
                        ctInsList.AddRange(instances_tmp.ToArray());
                    }

                    if (ctInsList.Count > 0)
                    {
                        // Only the first instance is passed on. SaveInputCTFile reaches the other
                        // slices through that instance's parent containers.
                        convertResFilePath = CTDicomFolderPath + @"MPH-CTrecon.raw";
                        if (!SaveInputCTFile(convertResFilePath, ctInsList[0], out CTDataList, ref CTAcqInfoDictionary))
                        {
                            // A failed save is turned into a null path and logged, so callers only
                            // need to check for null.
                            convertResFilePath = null;
                            NovelLog.WriteLog(Log4NetLevel.Error, "NovelMedicalStation",
                                              "ConvertCTDcmToRawData", "SaveInputCTFile return false, convertResFilePath is null");
                        }
                    }
                }
            }
            return convertResFilePath;
        }

        /// <summary>
        /// 保存CT文件
        /// </summary>
        /// <param name="strFilePath">CT文件位置</param>
        /// <param name="inst">CT文件</param>
        /// <returns></returns>
        public bool SaveInputCTFile(string strFilePath, NovelInstance inst, out List<float> CTDataList, ref Dictionary<string, string> CTAcqInfoDictionary)
        {
            // Stays null on every false return. A null path throws here because Length is read
            // before any check.
            CTDataList = null;
            if (strFilePath.Length == 0)
            {
                return false;
            }

            ushort width = inst.Width;
            ushort height = inst.Height;
            // The frame count comes from the parent container, not from the frame list loaded
            // below, so that list must hold at least this many entries.
            var frameCount = Convert.ToInt32(inst.ParentImageContainer.GetImageCount());
            // The product is computed in int, so the volume must stay under int.MaxValue voxels.
            // For example, 512 x 512 x 300 = 78,643,200 fits easily.
            int nTotalCount = Convert.ToInt32(width * height * frameCount);

            // The caller's dictionary is emptied first, so it describes only this volume and the
            // Add calls cannot hit existing keys.
            CTAcqInfoDictionary.Clear();
            CTAcqInfoDictionary.Add("Width", width.ToString());
            CTAcqInfoDictionary.Add("Height", height.ToString());
            CTAcqInfoDictionary.Add("FrameCount", frameCount.ToString());
            // The patient position strings come from the first detector-info entry only, and only
            // when that list is not empty.
            if (0 < inst.nMDetectorModule.listDetectorInfoSQ.Count)
            {
                CTAcqInfoDictionary.Add("ImagePositionPatientX", inst.nMDetectorModule.listDetectorInfoSQ[0].ImagePositionPatient[0]);
                CTAcqInfoDictionary.Add("ImagePositionPatientY", inst.nMDetectorModule.listDetectorInfoSQ[0].ImagePositionPatient[1]);
                CTAcqInfoDictionary.Add("ImagePositionPatientZ", inst.nMDetectorModule.listDetectorInfoSQ[0].ImagePositionPatient[2]);
            }
            // Only the first three spacing values are recorded. A two-value spacing adds X and Y
            // but no Z.
            for (int i = 0; i < inst.PixelSpacing.Length; i++)
            {
                if (i == 0)
                {
                    CTAcqInfoDictionary.Add("PixelSpacingX", inst.PixelSpacing[0].ToString("r"));
                }
                else if (1 == i)
                {
                    CTAcqInfoDictionary.Add("PixelSpacingY", inst.PixelSpacing[1].ToString("r"));
                }
                else if (2 == i)
                {
                    CTAcqInfoDictionary.Add("PixelSpacingZ", inst.PixelSpacing[2].ToString("r"));
                }
            }

            // load CT data
            List<NovelInstance> listData = inst.GetFrame_CT(-1);
            // No frames means there is nothing to convert.
            if (listData == null || listData.Count <= 0)
                return false;

            // CT数据确认
            // MPH数据终点：以脚为终点 Y轴 LPH,以头为终点 Y轴 RPH
            // 从脚往头扫描数据不变，从头往脚扫描需要反转 在此判断一下数据扫描方向
            List<NovelInstance> listLPHData = new List<NovelInstance>();
            // Reorders the frames so that z increases along the list. A count mismatch means the
            // reordering failed, for example because the series or study parent was missing.
            InvertGetCTDataLPH(listData, ref listLPHData, inst);
            if (listLPHData.Count != listData.Count)
                return false;


            // Holds the signed raw values of all frames back to back.
            short[] shortCTData = new short[nTotalCount];
            float fk = 1, fb = 0;
            // inst has already been used above, so it is not null here. Slope and intercept
            // therefore always come from the DICOM tags, not from the defaults 1 and 0.
            GetCTDataRate(ref fk, ref fb, inst);
            for (int i = 0; i < frameCount; ++i)
            {
                // The pixels are read as ushort. The bit-for-bit byte copy below turns them into
                // signed values, so 0xFC18 (64536) becomes -1000.
                ushort[] ctData = listLPHData[i].GetPixelData<ushort>();
                if (ctData == null)
                {
                    return false;
                }
                // Only the first width*height entries are used. The copy count is in bytes, and
                // width*height*2 bytes is exactly one frame of 16-bit values.
                short[] data = new short[width * height * 2];
                Buffer.BlockCopy(ctData, 0, data, 0, width * height * 2);
                for (int j = 0; j < width * height; j++)
                {
                    // Frame i fills indices i*width*height up to (i+1)*width*height - 1.
                    shortCTData[i * width * height + j] = data[j];
                }

            }


            float[] floatCTData = new float[nTotalCount];
            for (int i = 0; i < nTotalCount; i++)
            {
                // Linear rescale. With slope 1 and intercept -1024, a raw value of 1024 becomes 0
                // and -1000 becomes -2024.
                floatCTData[i] = fk * shortCTData[i] + fb;

            }
            // The caller gets a separate list, so changing it does not affect the array that is
            // saved.
            CTDataList = floatCTData.ToList();

            // The volume is written as raw little-endian floats, frame after frame.
            return FastReconTaskHelper.Instance.SaveScanDataForRecon(strFilePath, floatCTData);
        }

        /// <summary>
        /// Reads RescaleSlope and RescaleIntercept as strings and converts them to float. A null
        /// instance leaves the caller's values unchanged.
        /// </summary>
        public void GetCTDataRate(ref float fk, ref float fb, NovelInstance inst)
        {
            if (inst == null)
                return;
            fk = Convert.ToSingle(inst.GetDICOMTagValue<string>(Dicom.DicomTag.RescaleSlope, ""));
            fb = Convert.ToSingle(inst.GetDICOMTagValue<string>(Dicom.DicomTag.RescaleIntercept, ""));
        }

        public bool InvertGetCTDataLPH(List<NovelInstance> oriListData, ref List<NovelInstance> listLPHData, NovelInstance inst)
        {
            // An early false return leaves listLPHData untouched. The caller's count check then
            // fails if the frame list was not empty.
            if (oriListData.Count == 0 || listLPHData == null)
                return false;

            bool InvertOrdered = false;

            // The series and study parents must both exist. Otherwise the method gives up with
            // listLPHData still empty.
            NovelSeries series = inst.ParentImageContainer as NovelSeries;
            if (series == null)
                return false;
            NovelStudy study = series.ParentImageContainer as NovelStudy;
            if (study == null)
                return false;

            // A single-instance series cannot give a direction, so its order is kept.
            if (series.GetInstanceCount() > 1)
            {
                NovelInstance ins0 = series.GetInstanceAt(0);
                NovelInstance ins1 = series.GetInstanceAt(1);

                // The slice order is decided from the first two instances of the series and then
                // applied to the frame list passed in.
                double[] vecPatientOrient_0 = null, vecImagePos_0 = null;
                double[] vecImagePos_1 = null;
                Utils2020.utils.getPatientPos(ins0, ref vecImagePos_0);
                Utils2020.utils.getPatientOrient(ins0, ref vecPatientOrient_0);

                //extend normal vector
                double[] vecRef = new double[3] { vecPatientOrient_0[1] * vecPatientOrient_0[5] - vecPatientOrient_0[4] * vecPatientOrient_0[2],
                                                  vecPatientOrient_0[3] * vecPatientOrient_0[2] - vecPatientOrient_0[0] * vecPatientOrient_0[5],
                                                  vecPatientOrient_0[0] * vecPatientOrient_0[4] - vecPatientOrient_0[1] * vecPatientOrient_0[3] };

                //judge if the z direction is Z+, which means the instance[0] is under instance[1] 
                Utils2020.utils.getPatientPos(ins1, ref vecImagePos_1);

                // For example, with orientation 1,0,0,0,1,0 the normal is (0,0,1). If instance 0
                // is at z=0 and instance 1 at z=-5, then 1*(0-(-5)) > 0, so the list is reversed
                // to make z increase.
                InvertOrdered = vecRef[2] * (vecImagePos_0[2] - vecImagePos_1[2]) > 0;
            }

            //let array be Z+
            if (InvertOrdered)
            {
                // The reversed frames are appended to whatever listLPHData already holds.
                for (int i = oriListData.Count - 1; i >= 0; i--)
                {
                    listLPHData.Add(oriListData[i]);
                }
            }
            else
                listLPHData = oriListData;
            // true means the frames were reversed. Without reversal, listLPHData is replaced by
            // the original list itself, not a copy.
            return InvertOrdered;
        }

        /// <summary>
        /// 保存MPH配置文件
        /// </summary>
        /// <param name="strFolderPath"></param>
        /// <param name="_MPHLocatParmName"></param>
        /// <param name="ActivityUID"></param>
        /// <param name="_MPHCfgFilePath"></param>
        public void SaveMPHConfigParam(string strFolderPath, string _MPHLocatParmName, string ActivityUID, string _MPHCfgFilePath)
        {
            //保存MPH定位参数
            string LocationParamPath = Path.Combine(strFolderPath, _MPHLocatParmName + ActivityUID + ".xml");
            // An existing per-activity file is kept, so edits made for that activity are not
            // overwritten by the template. The file name is the name prefix followed by
            // ActivityUID and ".xml".
            if (!File.Exists(LocationParamPath))
            {
                // The template path is taken relative to the current directory. If the template is
                // missing, CopyFileAndRename silently does nothing.
                string LocationSrcFilePath = Path.Combine(Directory.GetCurrentDirectory(), _MPHCfgFilePath);
                CopyFileAndRename(LocationSrcFilePath, strFolderPath, _MPHLocatParmName + ActivityUID + ".xml");
            }
        }

        /// <summary>
        /// 获取MPH定位参数
        /// </summary>
        /// <param name="strParamFolderPath"></param>
        /// <param name="_MPHLocatParmName"></param>
        /// <param name="ActivityUID"></param>
        /// <param name="_MPHCfgFilePath"></param>
        /// <returns></returns>
        public MPHLocationParam ReadMPHConfigParam(string strParamFolderPath, string _MPHLocatParmName, string ActivityUID, string _MPHCfgFilePath)
        {
            // This placeholder is always replaced by the deserialisation result below.
            MPHLocationParam _MPHCfgLocatParm = new MPHLocationParam();

            string GetlocatParamPath = Path.Combine(strParamFolderPath, _MPHLocatParmName + ActivityUID + ".xml");

            // Without a per-activity file, the shared template is read directly instead.
            if (!File.Exists(GetlocatParamPath))
            {
                GetlocatParamPath = Path.Combine(Directory.GetCurrentDirectory(), _MPHCfgFilePath);
            }

            xml_serializer_manager xml_serializer_manager = new xml_serializer_manager();
            // The 'as' cast yields null if the deserialiser returns anything other than an
            // MPHLocationParam.
            _MPHCfgLocatParm = xml_serializer_manager.deserialize_from_xml(GetlocatParamPath, typeof(MPHLocationParam)) as MPHLocationParam;

            return _MPHCfgLocatParm;
        }

        /// <summary>
        /// Copies srcFile into destDir under destFileName, creating the folder if needed and
        /// replacing any existing file. A missing source returns without copying or creating
        /// anything.
        /// </summary>
        public void CopyFileAndRename(string srcFile, string destDir, string destFileName)
        {
            DirectoryInfo destDirInfo = new DirectoryInfo(destDir);
            // The source is checked before the destination folder is created, so a missing source
            // leaves no empty folder behind.
            if (!File.Exists(srcFile))
            {
                return;
            }
            //如果不存在目标文件夹，就创建
            if (!destDirInfo.Exists)
            {
                destDirInfo.Create();
            }
            // The separator is added explicitly, so destFileName must be a bare name rather than a
            // path.
            File.Copy(srcFile, destDirInfo.FullName + "\\" + destFileName, true);

            return;
        }
    }
}
