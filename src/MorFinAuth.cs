using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MorFin_Auth
{
    /// <summary>
    /// Wraps the native scanner library: extracts its DLLs, opens a device, runs captures and
    /// raises preview, completion, finger-position and plug/unplug events. Native callbacks arrive
    /// on library threads, so handlers must not assume the UI thread.
    /// </summary>
    public class MorFinAuth
    {
        public static string ModelName = "";
                    
        FINGER_DEVICE_INFO deviceInfo;
        CaptureData ObjCaptureData;
        string[] DeviceHwdId;

        int intTemplateLen;
        int intImageLen;

        /// <summary>
        /// These delegate fields keep the callbacks handed to native code reachable. If only a
        /// local held them, the GC could collect a delegate while the library still calls its
        /// function pointer.
        /// </summary>
        MorFinAuthNative.PREVIEW_CALLBACK m_CapturePreviewCallBack;
        MorFinAuthNative.CAPTURE_COMPLETE_CALLBACK m_CaptureCompleteCallBack;
        MorFinAuthNative.FINGER_POSITION_DETECTION m_FingerPositionCallBack;
        MorFinAuthNative.DEVICE_DETECTION m_DEVICE_DETECTION;

        public delegate void OnPreviewDataHandler(CaptureData ObjCaptureData);
        public event OnPreviewDataHandler OnPreview;

        public delegate void OnCaptureCompletedDataHandler(CaptureData ObjCaptureData);
        public event OnCaptureCompletedDataHandler OnCaptureCompleted;

        public delegate void OnFingerPositionDataHandler(CaptureData ObjCaptureData);
        public event OnFingerPositionDataHandler OnFingerPosition;

        public delegate void OnDeviceDetectionHandler(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus);
        public event OnDeviceDetectionHandler OnDeviceDetection;
        private string USBDeviceName = "";

        /// <summary>
        /// The order matters here: DLLs are extracted before any P/Invoke loads them, and the
        /// callback delegates are built before they are registered. Extraction failures are
        /// swallowed, so a missing DLL only surfaces on the first native call.
        /// </summary>
        public MorFinAuth()
        {
            try
            {
                ExtractNativeLibs();
            }
            catch { }


            deviceInfo = new FINGER_DEVICE_INFO();

            m_CapturePreviewCallBack = new MorFinAuthNative.PREVIEW_CALLBACK(p_CapturePreviwCallback);
            m_CaptureCompleteCallBack = new MorFinAuthNative.CAPTURE_COMPLETE_CALLBACK(p_CaptureCompleteCallBack);
            
          

            m_DEVICE_DETECTION = new MorFinAuthNative.DEVICE_DETECTION(p_DEVICE_DETECTION);
            m_FingerPositionCallBack = new MorFinAuthNative.FINGER_POSITION_DETECTION(p_FINGER_POSITION_DETECTION);



            // Registration runs in the constructor, so plug and unplug events can fire before the
            // caller subscribes to OnDeviceDetection. p_DEVICE_DETECTION waits briefly for that
            // reason.
            RegisterDetectionCallback();
            RegisterFingerPostionDetectionCallback();


        }

        private void CheckDevice(Object state)
        {
        }

        /// <summary>
        /// API to detect whether device of specific instance is connected or not
        /// </summary>
        /// <param name="strProductName">Valid device name as defined in FINGER_DEVICE_MODEL above.</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int IsConnected(string strProductName)
        {
            int errorCode = -1;
            try
            {
                // The length passed is the character count of the original string, while the bytes
                // come from the upper-cased string in the ANSI code page. The two agree only for
                // single-byte characters.
                int ProductLen = strProductName.Length;
                errorCode = MorFinAuthNative.IsDeviceConnected(System.Text.Encoding.Default.GetBytes(strProductName.ToUpper()), ProductLen);
            }
            catch (Exception ex)
            {
                WriteLog("MorFin_Auth.IsConnected: " + ex.ToString());
                // Every wrapper rethrows as a plain Exception carrying the text of the original,
                // so callers lose the original exception type.
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }



        /// <summary>
        /// API to get the SDK version
        /// </summary>
        /// <param name="Ver">MorFinger SDK version</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int GetSDKVersion(out string Ver)
        {
            int errorCode = -1;
            // Fixed 20-byte buffer for the version string.
            byte[] SdkVersion = new byte[20];

            try
            {
                errorCode = MorFinAuthNative.GetVersion(SdkVersion);

                if (errorCode == 0)
                {
                    // Trailing NUL padding from the native buffer is trimmed.
                    Ver = System.Text.Encoding.Default.GetString(SdkVersion).TrimEnd('\0');
                }
                else
                {
                    Ver = "";
                }
                return errorCode;
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth.GetSDKVersion: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// API to initialize device, it will be called only once at application start up.
        /// </summary>
        /// <param name="DeviceModelName">Valid device name as defined in FINGER_DEVICE_MODEL above.</param>
        /// <param name="StDeviceInf">Device info structure populated by library.</param>
        /// <param name="pcClientKey">nullptr, MorFinger SDK devices are no more license based hence this parameter is exposed to maintain backward compatibility.</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int Init(string DeviceModelName, ref FINGER_DEVICE_INFO StDeviceInf, string pcClientKey)
        {
            // The model name is upper-cased here and is not upper-cased again in InitDevice.
            return InitDevice(DeviceModelName.ToUpper(), ref StDeviceInf, pcClientKey);
        }

        /// <summary>
        /// API to initialize device, it will be called only once at application start up.
        /// </summary>
        /// <param name="pcProductName">Valid device name as defined in FINGER_DEVICE_MODEL above.</param>
        /// <param name="StDeviceInfo">Device info structure populated by library.</param>
        /// <param name="pcClientKey">nullptr, MorFinger SDK devices are no more license based hence this parameter is exposed to maintain backward compatibility.</param>
        /// <returns>0 for success or Error code for failure</returns>
        private int InitDevice(string pcProductName, ref FINGER_DEVICE_INFO StDeviceInfo, string pcClientKey)
        {
            int errorCode = -1;
            try
            {
                int ProductLen = pcProductName.Length;

                // A null pcClientKey, as the doc comment says, is handed on as a null pointer.
                errorCode = MorFinAuthNative.InitDevice(System.Text.Encoding.Default.GetBytes(pcProductName), ProductLen, ref StDeviceInfo, pcClientKey == null ? null : System.Text.Encoding.Default.GetBytes(pcClientKey));

                if (errorCode == 0)
                {
                    // Buffer sizes for GetTemplate and GetImage are derived from the sensor size
                    // only after a successful init. For example, 256x360 gives 92160 + 5000 =
                    // 97160 bytes for templates and 112160 bytes for images. Before init both
                    // sizes are 0.
                    intTemplateLen = (StDeviceInfo.Width * StDeviceInfo.Height) + 5000;
                    intImageLen = (StDeviceInfo.Width * StDeviceInfo.Height) + 20000;
                    deviceInfo = StDeviceInfo;
                }
            }
            catch (Exception ex)
            {
                WriteLog("MorFin_Auth.InitDevice: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        public string GetErrDescription(int err)
        {
            string str = "";
            try
            {
                IntPtr errDes = MorFinAuthNative.GetErrDescription(err);
                // Read as a NUL-terminated ANSI string. The native memory is not freed here.
                str = Marshal.PtrToStringAnsi(errDes);
            }
            catch (Exception ex)
            {
                WriteLog("MorFin_Auth.GetErrDescription: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return str;
        }


        /// <summary>
        /// API to register callback for device detection event
        /// </summary>
        /// <returns>0 for success or Error code for failure</returns>
        public int RegisterDetectionCallback()
        {
            int errorCode = -1;

            try
            {
                errorCode = MorFinAuthNative.RegisterDetectionCallback(m_DEVICE_DETECTION);
                if (errorCode != 0)
                {
                    // Only the failure is logged; the error code is still returned to the caller.
                    WriteLog(GetErrDescription(errorCode));
                }
                return errorCode;
            }
            catch (Exception ex)
            {
               
                WriteLog("MorFin_Auth.RegisterDetectionCallback: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// API to register callback for finger positioning detection event
        /// </summary>
        /// <returns>0 for success or Error code for failure</returns>
        public int RegisterFingerPostionDetectionCallback()
        {
            int errorCode = -1;

            try
            {
                errorCode = MorFinAuthNative.RegisterFingerPostionDetectionCallback(m_FingerPositionCallBack);
                if (errorCode != 0)
                {
                    WriteLog(GetErrDescription(errorCode));
                }
                return errorCode;
            }
            catch (Exception ex)
            {

                WriteLog("MorFin_Auth.RegisterFingerPostionDetectionCallback: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// API to initiate auto capture event
        /// </summary>
        /// <param name="Qlt">Quality of finger captured</param>
        /// <param name="Nfiq">NFIQ value</param>
        /// <param name="TimeOut">Timeout in ms</param>
        /// <param name="MinimumQuality">quality threshold</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int AutoCapture(out int Qlt, out int Nfiq, int TimeOut = 10000, int MinimumQuality = 40)
        {
            int errorCode = -1;

            try
            {
                // Blocks until capture finishes or TimeOut in ms elapses. Preview frames still
                // arrive through the preview callback during the wait.
                errorCode = MorFinAuthNative.AutoCapture(MinimumQuality, TimeOut, out Qlt, out Nfiq, m_CapturePreviewCallBack);
            }
            catch (Exception ex)
            {
                WriteLog("MorFin_Auth.AutoCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }
        
        /// <summary>
        /// API to Get Template from SDK once capture completes
        /// </summary>
        /// <param name="bytesTemplate">Template in Bytes</param>
        /// <param name="Format">Template format as specified in TEMPLATE_FORMAT</param>
        /// <param name="CompressionRatio">Template Compression ratio as specified in TEMPLATE_FORMAT</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int GetTemplate(out byte[] bytesTemplate, TEMPLATE_FORMAT Format, int CompressionRatio)
        {
            int errorCode = -1;
            byte[] template;
            // Sized from the last successful init. If it is 0 or too small for the result, the
            // native call writes past a managed array that it cannot see the bounds of.
            template = new byte[intTemplateLen];
            try
            {
                bytesTemplate = null;

                int tempLen;
                errorCode = MorFinAuthNative.GetTemplate(template, out tempLen, Format, CompressionRatio);

                if (errorCode == 0)
                {
                    // Only the first tempLen bytes are real template data, so they are copied into
                    // an array of exactly that size.
                    bytesTemplate = new byte[tempLen];
                    Array.Copy(template, bytesTemplate, tempLen);
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth.GetTemplate: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// API to perform 1: 1 matching -  using two templates
        /// </summary>
        /// <param name="probTemplate">Probe template to be matched</param>
        /// <param name="probTemplateLen">Probe template length</param>
        /// <param name="galleryTemplate">Template to be matched against probe template</param>
        /// <param name="galleryTemplateLen">Gallery template length</param>
        /// <param name="MatchScore">Score of matching</param>
        /// <param name="Format">Template format as specified in TEMPLATE_FORMAT, for matching</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int MatchTemplate(byte[] probTemplate, int probTemplateLen, byte[] galleryTemplate, int galleryTemplateLen, out int MatchScore, TEMPLATE_FORMAT Format)
        {
            int errorCode = -1;
            try
            {
                // The lengths are passed as given; they are not checked against the array sizes.
                errorCode = MorFinAuthNative.MatchTemplate(probTemplate, probTemplateLen, galleryTemplate, galleryTemplateLen, out MatchScore, Format);
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth.GetTemplate: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// API to Get Fingerprint image from SDK once capture completes
        /// </summary>
        /// <param name="bytesTemplate">Fingerprint image in Bytes</param>
        /// <param name="Format">image format from IMAGE_FORMAT</param>
        /// <param name="CompressionRatio">Image Compression ratio (upto 30, no IMAGE_FORMAT mapping for compression ratio) </param>
        /// <returns>0 for success or Error code for failure</returns>
        public int GetImage(out byte[] bytesTemplate, IMAGE_FORMAT Format, int CompressionRatio)
        {            
            int errorCode = -1;
            try
            {
                bytesTemplate = null;
                byte[] image;
                // The image buffer is sized from the last successful init.
                image = new byte[intImageLen];
                int imageLen;
                errorCode = MorFinAuthNative.GetImage(image, out imageLen, Format, CompressionRatio);

                if (errorCode == 0)
                {
                    // The result is trimmed to the length reported by the native call.
                    bytesTemplate = new byte[imageLen];
                    Array.Copy(image, bytesTemplate, imageLen);
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth.GetImage: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// API to Stop Capturing using callback 
        /// </summary>
        /// <returns>0 for success or Error code for failure</returns>
        public int StopCapture()
        {
            int errorCode = -1;
            try
            {
                errorCode = MorFinAuthNative.StopCapture();
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth.StopCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// API to Perform Capturing using callback 
        /// </summary>
        /// <param name="Timeout">Timeout in ms</param>
        /// <param name="MinimumQuality">Quality threshold</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int StartCapture(int Timeout = 10000, int MinimumQuality = 40)
        {
            int errorCode = -1;
            try
            {
                // Returns immediately. Results arrive later through p_CapturePreviwCallback and
                // p_CaptureCompleteCallBack on native threads.
                errorCode = MorFinAuthNative.StartCapture(MinimumQuality, Timeout, m_CapturePreviewCallBack, m_CaptureCompleteCallBack);
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth.StartCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }
                
        
        /// <summary>
        /// API return the Count and List of connected devices
        /// </summary>
        /// <param name="DeviceLst">List of devices</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int GetConnectedDevices(List<string> DeviceLst)
        {
            int errorCode = -1;
            int DeviceCnt = 0;
            try
            {
                // Two-call pattern: the first call with null asks only for the count, and the
                // second fills an array of that size. If a device is plugged in between the calls,
                // the count can differ from the array length.
                errorCode = MorFinAuthNative.GetConnectedDevices(null, out DeviceCnt);
                if (errorCode != 0)
                {
                    return errorCode;
                }

                DEVICE_LIST[] DevicesLst = new DEVICE_LIST[DeviceCnt];

                errorCode = MorFinAuthNative.GetConnectedDevices(DevicesLst, out DeviceCnt);

                if (errorCode != 0)
                {
                    return errorCode;
                }


                for (int cnt = 0; cnt < DevicesLst.Length; cnt++)
                {
                    // These two models are left out of the list returned to callers.
                    if (DevicesLst[cnt].Model != "MARC31" && DevicesLst[cnt].Model != "MARC30")
                    {
                        DeviceLst.Add(DevicesLst[cnt].Model);
                    }
                }

            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth_Core.dll.GetConnectedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// API return the Count and List of supported devices
        /// </summary>
        /// <param name="DeviceLst">List of devices</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int GetSupportedDevices(List<string> DeviceLst)
        {
            int errorCode = -1;
            int DeviceCnt = 0;

            try
            {
                errorCode = MorFinAuthNative.GetSupportedDevices(null, out DeviceCnt);
                if (errorCode != 0)
                {
                    return errorCode;
                }

                DEVICE_LIST[] DevicesLst = new DEVICE_LIST[DeviceCnt];

                errorCode = MorFinAuthNative.GetSupportedDevices(DevicesLst, out DeviceCnt);

                if (errorCode != 0)
                {
                    return errorCode;
                }


                for (int cnt = 0; cnt < DevicesLst.Length; cnt++)
                {
                    if (DevicesLst[cnt].Model != "MARC31" && DevicesLst[cnt].Model != "MARC30")
                    {
                        DeviceLst.Add(DevicesLst[cnt].Model);
                    }
                }

            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth_Core.dll.GetSupportedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// API to enable logging from Library and specify the path
        /// </summary>
        /// <param name="eLogLevel">specify the log level as defined in MorFin_Auth_LOG_LEVEL</param>
        /// <param name="pFilePath">Path to store the log file</param>
        /// <returns>0 for success or Error code for failure</returns>
        public int EnableLogs(MorFin_Auth_LOG_LEVEL eLogLevel, string pFilePath)
        {
            int errorCode = -1;

            try
            {
               
                errorCode = MorFinAuthNative.EnableLogs(eLogLevel, pFilePath);
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MorFin_Auth.EnableLogs: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }


        private void p_CapturePreviwCallback(int ErrorCode, int Quality, IntPtr PreviewImage, int PreviewImageLen)
        {
            try
            {
                // The native preview pointer is copied into managed memory straight away, because
                // it is valid only for the duration of the callback.
                byte[] buffer = new byte[PreviewImageLen];

                Marshal.Copy(PreviewImage, buffer, 0, PreviewImageLen);

                ParseArray(buffer, ErrorCode, Quality);
            }
            catch (Exception ex)
            {
                WriteLog("MorFin_Auth.p_CapturePreviwCallback: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
        }

        private void p_CaptureCompleteCallBack(int ErrorCode, int Quality, int NFIQ)
        {
            try
            {
                ObjCaptureData = new CaptureData();
                ObjCaptureData._ErrorCode = ErrorCode;
                ObjCaptureData._Quality = Quality;
                ObjCaptureData._Nfiq = NFIQ;

                // Raised only when a handler is attached; the event is read once, so a handler
                // removed meanwhile can't make it throw into the native caller.
                OnCaptureCompletedDataHandler CompletedHandler = OnCaptureCompleted;
                if (CompletedHandler != null)
                {
                    CompletedHandler.Invoke(ObjCaptureData);
                }
            }
            catch (Exception ex)
            {
                WriteLog("MorFin_Auth.p_CaptureCompleteCallBack: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
        }

        private void ParseArray(byte[] bmpBytes, int ErrorCode, int Quality)
        {
            try
            {
                if (ErrorCode == 0)
                {
                    // A new CaptureData is made for each good frame, so a handler still holding
                    // the previous object is not changed under it.
                    ObjCaptureData = new CaptureData();
                    ObjCaptureData._ErrorCode = ErrorCode;
                    ObjCaptureData._Quality = Quality;
                    try
                    {
                        // GDI+ may read the source stream for the bitmap's whole lifetime, so the
                        // stream is left open; a MemoryStream holds no unmanaged resource.
                        ObjCaptureData._AutoCaptureBitmap = new Bitmap(new MemoryStream(bmpBytes));
                    }
                    catch (Exception ex)
                    {
                        WriteLog("MorFin_Auth.ParseArray: " + ex.ToString());
                        throw new Exception(ex.ToString());
                    }

                }
                else
                {
                    // On a non-zero code the previous CaptureData, already shared with earlier
                    // handlers, is updated in place; a new one is made if none has come yet.
                    if (ObjCaptureData == null)
                    {
                        ObjCaptureData = new CaptureData();
                    }
                    ObjCaptureData._ErrorCode = ErrorCode;
                }

                // OnPreview runs on a new thread for each frame, so the native callback returns
                // without waiting for the UI. Frames can then be handled out of order. The thread
                // gets this frame's object, which the next callback may replace in the field.
                CaptureData PreviewData = ObjCaptureData;
                System.Threading.ThreadStart ts = new System.Threading.ThreadStart(delegate()
               {
                   // The event is read once, so a handler removed meanwhile can't make it throw.
                   OnPreviewDataHandler PreviewHandler = OnPreview;
                   if (PreviewHandler != null)
                   {
                       PreviewHandler.Invoke(PreviewData);
                   }
               });
                Thread previewThread = new Thread(ts);

                //Set the priority of the thread.
                previewThread.Priority = ThreadPriority.Normal;
                previewThread.IsBackground = true;

                // Started last: a thread that has already ended can't take a priority (Mono
                // aborts the process).
                previewThread.Start();

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The event is raised on a separate background thread, so native detection never blocks on
        /// subscriber code.
        /// </summary>
        private void p_DEVICE_DETECTION(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus)
        {
            System.Threading.ThreadStart ts = new System.Threading.ThreadStart(delegate()
            {
                try
                {
                    // Covers events that fire during construction, before a handler is attached.
                    // It waits up to about 500 ms for a subscriber and otherwise drops the event.
                    if (OnDeviceDetection == null)
                    {
                        WaitForDetectionHandler(500);
                    }
                    if (OnDeviceDetection != null)
                    {
                        OnDeviceDetection.Invoke(DeviceName, dvcStatus);
                    }
                }
                catch
                {
                }
                finally
                {
                    GC.Collect();
                    // Collect, then wait for finalizers, then collect again, so that objects freed
                    // by finalizers are also reclaimed.
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }

            });
            Thread detectionThread = new Thread(ts);

            detectionThread.IsBackground = true;
            detectionThread.Start();
        }

        private void p_FINGER_POSITION_DETECTION(int ErrorCode, FINGER_POSITION FingerPosition)
        {
            try
            {
                // Same rule as ParseArray: a new object on success, while an error code overwrites
                // the shared object, or a new one if none has come yet.
                if (ErrorCode == 0)
                {
                    ObjCaptureData = new CaptureData();
                    ObjCaptureData._ErrorCode = ErrorCode;
                    ObjCaptureData._FingerPosition = FingerPosition;
                }
                else
                {
                    if (ObjCaptureData == null)
                    {
                        ObjCaptureData = new CaptureData();
                    }
                    ObjCaptureData._ErrorCode = ErrorCode;
                }
                // Unlike preview, this runs synchronously on the native callback thread.
                if (OnFingerPosition != null)
                {
                    OnFingerPosition.Invoke(ObjCaptureData);
                }
            }
            catch (Exception)
            {

            }

        }


        /// <summary>
        /// This is not a plain sleep: it polls every 1 ms and stops early once a handler is
        /// attached. Application.DoEvents pumps messages for the calling thread, here a worker
        /// thread.
        /// </summary>
        private void WaitForDetectionHandler(int MilliSecond)
        {
            try
            {
                while (MilliSecond > 0)
                {
                    if (OnDeviceDetection != null)
                    {
                        break;
                    }
                    MilliSecond--;
                    Thread.Sleep(1);
                    Application.DoEvents();
                    Application.DoEvents();
                }
            }
            catch
            {
            }
        }
        

        /// <summary>
        /// Returns the device info that the last successful Init filled; blank before any.
        /// </summary>
        public FINGER_DEVICE_INFO GetDeviceInfo()
        {
            return deviceInfo;
        }

        /// <summary>
        /// Uninit device API: this API will close the device and free all resources related to the device.
        /// </summary>
        ///  <returns>0 for success or Error code for failure</returns>
        public int Uninit()
        {
            int errorCode = -1;

            try
            {
                 errorCode = MorFinAuthNative.UninitDevice();
            }
            catch (Exception ex)
            {
                // Unlike the other wrappers, Uninit logs and returns -1 rather than rethrowing.
                WriteLog("MorFin_Auth.Uninit: " + ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }
        
        private string Intptr_to_String(IntPtr IntPtrarray, int arraysize)
        {
            string text = "";
            try
            {
                byte[] arraybyte = new byte[arraysize];

                Marshal.Copy(IntPtrarray, arraybyte, 0, arraysize);

                text = System.Text.Encoding.Default.GetString(arraybyte);

            }
            catch (Exception)
            {
                
            }
            return text;
        }

      
        private void WriteLog(string log)
        {
            try
            {
                string logDirPath = Application.StartupPath + @"\MorFin_Auth_CSharp_Log";
                // One log file per hour, named from the local hour, such as 2024010513.txt for
                // 13:00 to 13:59.
                string logFilePath = @"\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!Directory.Exists(logDirPath))
                {
                    Directory.CreateDirectory(logDirPath);
                }
                // All failures, such as a read-only directory or a locked file, are ignored, so
                // logging never throws to callers.
                File.AppendAllText(logDirPath + logFilePath, Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch
            {
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Get a path where your application is located
        /// </summary>
        /// <returns>Returns a path where your application is located</returns>
        string GetApplicationDirPath()
        {
            /// A path where your application is located
            string s_ApplicationDir = "";

            try
            {
                /// Get a path where your application is located
                s_ApplicationDir = System.Windows.Forms.Application.StartupPath;
            }
            catch
            {
                /// Not supported
            }
            /// Length > 0 && right of character isn't '/'
            if ((0 < s_ApplicationDir.Trim().Length) && (!s_ApplicationDir.EndsWith("/")))
            {
                /// Append '/' at right
                s_ApplicationDir += "/";
            }
            /// Return a path where your application is located
            return s_ApplicationDir;
        }

        /// <summary>
        /// Produce DLL files from Resource
        /// </summary>
        void ExtractNativeLibs()
        {
            Assembly thisAssembly = null;
            ResourceManager rm = null;
            try
            {
                string DirPth = GetApplicationDirPath();
                string MorFinAuthCore = "Morfin_Auth_Core";
                string iengine = "iengine_ansi_iso";

                string DllPthMorFinAuthCore = DirPth + "Morfin_Auth_Core.dll";
                string DllPthiengine = DirPth + "iengine_ansi_iso.dll";

                // GetCallingAssembly returns the assembly that called ExtractNativeLibs. Only the
                // constructor calls it, so this is this library's own assembly; the resources are
                // looked up there.
                thisAssembly = System.Reflection.Assembly.GetCallingAssembly();
                rm = new ResourceManager("MorFin_Auth.NativeResources", thisAssembly);
                // A 64-bit process cannot load 32-bit DLLs. The _64 resources are written under
                // the same file names, so the DllImport name stays fixed.
                if (IntPtr.Size == 8)
                {
                    MorFinAuthCore = "Morfin_Auth_Core_64";
                    iengine = "iengine_ansi_iso_64";
                }

                try
                {
                    byte[] MorFinAuthCoreDll = (byte[])rm.GetObject(MorFinAuthCore);

                    // Deletes the old file before writing it, so that a copy already loaded keeps
                    // its own file. Where a loaded DLL can't be deleted, that throws and the
                    // failure is ignored here.
                    File.Delete(DllPthMorFinAuthCore);
                    File.WriteAllBytes(DllPthMorFinAuthCore, MorFinAuthCoreDll);

                }
                catch (Exception)
                {
                }

                try
                {

                    byte[] iengineDll = (byte[])rm.GetObject(iengine);
                    File.Delete(DllPthiengine);
                    File.WriteAllBytes(DllPthiengine, iengineDll);
                }
                catch (Exception ex)
                {
                    WriteLog("MorFin_Auth.ExtractNativeLibs: " + ex.ToString());
                }
            }
            /// Print error
            catch (Exception ex)
            {
                WriteLog("MorFin_Auth.ExtractNativeLibs: " + ex.ToString());
            }
            finally
            {
                rm = null;
                thisAssembly = null;
            }
        }
    }
}
