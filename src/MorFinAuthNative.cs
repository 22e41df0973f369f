using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MorFin_Auth
{
    /// <summary>
    /// This enum contains possible log levels to capture logs.
    /// </summary>
    public enum MorFin_Auth_LOG_LEVEL
    {
        /// <summary>
        /// This constant disables logging.
        /// </summary>
        MorFin_Auth_LOG_LEVEL_OFF,

        ///<summary>
        /// This constant is used to capture Error/Exception logs.
        /// </summary>
        MorFin_Auth_LOG_LEVEL_ERROR
    };
    /// <summary>
    /// This enum contains the Template/Fmr format.
    /// </summary>
    public enum TEMPLATE_FORMAT
    {
        /// <summary>
        /// This constant represents the V2005 format. 
        /// </summary>
        FMR_V2005,
        /// <summary>
        ///  This constant represents the V2011 format.
        /// </summary>
        FMR_V2011,
        /// <summary>
        ///  This constant represents the ANSI 378 format.
        /// </summary>
        ANSI_V378
    };
    /// <summary>
    /// This enum contains the image format of the fingerprint image.
    /// </summary>
    public enum IMAGE_FORMAT
    {
        /// <summary>
        /// This constant represents the bmp type image format. 
        /// </summary>
        BMP,
        /// <summary>
        /// This constant represents the jpeg2000 type image format. 
        /// </summary>
        JPEG2000,
        /// <summary>
        /// This constant represents the Wsq type image format. 
        /// </summary>
        WSQ,
        /// <summary>
        /// This constant represents the Raw type image format. 
        /// </summary>
        RAW,
        /// <summary>
        /// This constant represents the FIR v2005 type image format. 
        /// </summary>
        FIR_V2005,
        /// <summary>
        /// This constant represents the FIR v2011 type image format. 
        /// </summary>
        FIR_V2011,
        /// <summary>
        /// This constant represents the FIR-WSQ v2005 type image format. 
        /// </summary>
        FIR_WSQ_V2005,
        /// <summary>
        /// This constant represents the FIR-WSQ v2011 type image format. 
        /// </summary>
        FIR_WSQ_V2011,
        /// <summary>
        /// This constant represents the FIR-JPEG2000 v2005 type image format. 
        /// </summary>
        FIR_JPEG2000_V2005,
        /// <summary>
        /// This constant represents the FIR-JPEG2000 v2011 type image format. 
        /// </summary>
        FIR_JPEG2000_V2011
    };
    /// <summary>
    /// This enum contains the device detection events.
    /// </summary>
    public enum DEVICE_DETECTION_EVENT
    {
        /// <summary>
        /// This constant shows that the device is disconneted. 
        /// </summary>
        EVENT_DISCONNECTED,
        /// <summary>
        /// This constant shows that the device is connected. 
        /// </summary>
        EVENT_CONNECTED
    };
    /// <summary>
    /// This enum describes about the finger position.
    /// </summary>
    public enum FINGER_POSITION
    {
        /// <summary>
        /// Finger is placed correctly on the device platen.
        /// </summary>
        POSITION_OK,

        /// <summary>
        /// Finger position is incorrect, finger should be moved to the right while capturing.
        /// </summary>

        POSITION_LEFT,

        /// <summary>
        /// Finger position is incorrect, finger should be moved to the left while capturing.
        /// </summary>

        POSITION_RIGHT,

        /// <summary>
        /// Finger position is incorrect, finger should be moved to down while capturing.
        /// </summary>

        POSITION_TOP,

        /// <summary>
        /// Finger position is incorrect, finger should be moved to up while capturing.
        /// </summary>

        POSITION_NOT_IN_BOTTOM,

        /// <summary>
        /// Finger position is incorrect.
        /// </summary>

        POSITION_NOT_OK,

        /// <summary>
        /// Place the finger on the device platen before proceeding with capture operations.
        /// </summary>

        PLACE_FINGER
    };

    /// <summary>
    ///  This structure represents the device infomation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct FINGER_DEVICE_INFO
    {
        /// <summary>
        /// This field represents the device Serial number.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNo;

        /// <summary>
        /// This field represents the device firmware.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string Firmware;

        /// <summary>
        /// This field represents the device manufacture name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string Make;

        /// <summary>
        /// This field represents the device model name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string Model;

        /// <summary>
        /// This field represents the image width.
        /// </summary>
        public int Width;

        /// <summary>
        /// This field represents the image height.
        /// </summary>
        public int Height;

        /// <summary>
        /// This field represents the image DPI.
        /// </summary>
        public int DPI;

        /// <summary>
        /// This field represents the PCD serial number ( For RD Devices Only ) .
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string PCBSerialNo;
    };

    /// <summary>
    ///  This structure represents the device list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVICE_LIST
    {
        /// <summary>
        /// This field represents the device model name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string Model;
    }


    /// <summary>
    /// Thin pass-through layer over the native calls in Dll. Each method returns the native status
    /// code unchanged and throws nothing of its own, so callers must check every return value.
    /// Buffers and arrays are allocated by the caller, and the native side writes into them.
    /// </summary>
    internal static class MorFinAuthNative
    {

        /// <summary>
        /// This function is used to retrieve the Morfinauth library version. 
        /// </summary>
        /// <param name="ver">On success, the library version will be copied to specified buffer.</param>
        /// <returns>OK - If successful, otherwise Error Code.</returns>
        public static int GetVersion(byte[] ver)
        {
            // ver must be allocated by the caller with enough room for the version text. The
            // native call writes into it directly.
            return Dll.Finger_Auth_GetVersion(ver);
        }
        /// <summary>
        /// This function is used to check the presence of devices.By this function we can determine whether the device is connected or not.
        /// </summary>
        /// <param name="pcProductName">On Success, it will retun the product name.</param>
        /// <param name="ProductNameLen">Product Name Length</param>
        /// <returns>OK - Two Devices Connected,COUNT_1 - Single Device Connected otherwise Error Code</returns>
        public static int IsDeviceConnected(byte[] pcProductName, int ProductNameLen)
        {
            // The leading 0 is a fixed first argument to the native call, and callers cannot
            // change it. ProductNameLen should not exceed pcProductName.Length, because the native
            // side writes up to that many bytes. Per the summary, OK and COUNT_1 both mean a
            // device is present, so test for either value, not just OK.
            return Dll.Finger_Auth_IsDeviceConnected(0, pcProductName, ProductNameLen);
        }
        /// <summary>
        /// This function initializes the device handle and handover to the specified device driver.
        /// </summary>
        /// <param name="pcProductName"> The allocated memory refereced by productName would contain the product name encoded in some codepage.</param>
        /// <param name="ProductNameLen">Product Name Length.</param>
        /// <param name="StDeviceInfo">This should be set as NULL not used.</param>
        /// <param name="pcClientKey">This should be set as NULL not used.</param>
        /// <returns>OK - If Successful, otherwise Error Code.</returns>
        public static int InitDevice(byte[] pcProductName, int ProductNameLen, ref FINGER_DEVICE_INFO StDeviceInfo, byte[] pcClientKey)
        {
            // The same fixed 0 is passed here as in IsDeviceConnected. StDeviceInfo is passed by
            // ref, so the native side can fill it. Its string fields are fixed-size ANSI buffers
            // of 13, 13, 7, 12 and 20 chars, laid out sequentially. Changing a SizeConst or the
            // field order shifts every later field, including Width, Height and DPI.
            return Dll.Finger_Auth_InitDevice(0, pcProductName, ProductNameLen, ref StDeviceInfo, pcClientKey);
        }

        /// <summary>
        ///  This function is used to close the initlized the device.
        /// </summary>
        /// <returns>OK - If Successful, otherwise Error Code.</returns>
        public static int UninitDevice()
        {
            // Call this after any capture has been stopped. Buffers and templates from earlier
            // calls should be read first.
            return Dll.Finger_Auth_UninitDevice();
        }

        ///<summary>
        /// This function delegate is used as a callback for performing the capture operation asynchronously.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, int Quality, int NFIQ);

        /// <summary>
        /// This function delegate is used as a native callback function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PREVIEW_CALLBACK(int ErrorCode, int Quality, IntPtr PreviewImage, int PreviewImageLen);

        /// <summary>
        /// This function is used to start the capture operation in asynchronous manner.
        /// </summary>
        /// <param name="Quality">Minimum Captured Finger Quality</param>
        /// <param name="TimeOut">Capture Time Out</param>
        /// <param name="p_CapturePreviewCallBack">PREVIEW_CALLBACK function pointer to receive preview image, this value will be NULL to capture the preview image.</param>
        /// <param name="p_CaptureCompleteCallBack"> CAPTURE_COMPLETE_CALLBACK function pointer to know the capture completion. </param>
        public static int StartCapture(int Quality, int TimeOut, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_CapturePreviewCallBack, [MarshalAs(UnmanagedType.FunctionPtr)] CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack)
        {
            // StartCapture returns before capture finishes, and both delegates are called later
            // from native code. The caller must keep them referenced until the completion callback
            // has fired or StopCapture has returned. If only the argument references them, the
            // collector can free them in the middle of a capture. Both delegates are Cdecl.
            return Dll.Finger_Auth_StartCapture(Quality, TimeOut, p_CapturePreviewCallBack, p_CaptureCompleteCallBack);
        }
        /// <summary>
        ///This function is used to perform auto capture operations. Auto capture will perform detection and capture on the fly.
        /// </summary>
        /// <param name="minQuality">Minimum Captured Finger Quality</param>
        /// <param name="TimeOut">Capture Time Out</param>
        /// <param name="Quality">Captured Quality</param>
        /// <param name="NFIQ">NFIQ Score</param>
        /// <param name="p_NATIVE_PREVIEW_CALLBACK">PREVIEW_CALLBACK function pointer to receive preview image, this value will be NULL to capture the preview image.</param>
        /// <returns>OK - Successful, otherwise Error Code.</returns>
        public static int AutoCapture(int minQuality, int TimeOut, out int Quality, out int NFIQ, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK)
        {
            // AutoCapture fills Quality and NFIQ through out parameters when it returns, unlike
            // StartCapture. The preview delegate still has to stay referenced for the length of
            // the call. The preview callback gets only an IntPtr and a byte count; to keep the
            // frame, copy PreviewImageLen bytes out (for example with Marshal.Copy) inside the
            // callback.
            return Dll.Finger_Auth_AutoCapture(minQuality, TimeOut, out Quality, out NFIQ, p_NATIVE_PREVIEW_CALLBACK);
        }
        /// <summary>
        /// This function is used to stop the capture operation. 
        /// </summary>
        /// <returns>OK - On success, otherwise Error Code.</returns>
        public static int StopCapture()
        {
            // This ends a capture started with StartCapture. Callbacks already in flight may still
            // arrive, so keep the delegates referenced until this returns.
            return Dll.Finger_Auth_StopCapture();
        }
        /// <summary>
        /// This function is used to retrieve the template from the capture image.
        /// </summary>
        public static int GetTemplate(byte[] out_pTemplate, out int TemplateLen, TEMPLATE_FORMAT Format, int CompressionRatio)
        {
            // Format is passed to native code as its enum ordinal (FMR_V2005 = 0, FMR_V2011 = 1,
            // ANSI_V378 = 2). Reordering or inserting TEMPLATE_FORMAT members silently changes the
            // format requested. out_pTemplate must be allocated large enough beforehand, and
            // TemplateLen reports how many bytes are valid. A template only exists after a
            // successful capture.
            return Dll.Finger_Auth_GetTemplate(out_pTemplate, out TemplateLen, Format, CompressionRatio);
        }
        /// <summary>
        /// This function is used to perform the 1:1 matching between 2 templates.
        /// </summary>
        /// <param name="probTemplate"> Input template in prob</param>
        /// <param name="probTemplateLen">Length indication for probe template</param>
        /// <param name="galleryTemplate">Input template in gallery</param>
        /// <param name="galleryTemplateLen">Length indication for gallery template</param>
        /// <param name="MatchScore">A structure that is pointed to by MatchScore score will be filled with the matching</param>
        /// <param name="Format">Template format to use while Matching.</param>
        /// <returns>OK - On success, otherwise Error Code.</returns>
        public static int MatchTemplate(byte[] probTemplate, int probTemplateLen, byte[] galleryTemplate, int galleryTemplateLen, out int MatchScore, TEMPLATE_FORMAT Format)
        {
            // Pass the lengths of the valid template bytes, for example the TemplateLen from
            // GetTemplate, not the size of the buffer. Format must be the one both templates were
            // produced in. MatchScore is meaningful only when the return value is OK.
            return Dll.Finger_Auth_MatchTemplate(probTemplate, probTemplateLen, galleryTemplate, galleryTemplateLen, out MatchScore, Format);
        }
        /// <summary>
        /// This function is used to retrieve the fingerprint image.
        /// </summary>
        /// <param name="out_pImage">This will be updated with image data.</param>
        /// <param name="ImageLen">min - recommended to be 153760</param>
        /// <param name="Format">Image format in which the image should be converted and stored. Fingerprint image is supported in formats BMP,RAW,WSQ,FIR,JPEG2000.</param>
        /// <param name="CompressionRatio">Preferable Compression Ratio to be used while converting to JPEG2000, FIR, WSQ.</param>
        /// <returns>OK - On Success,otherwise Error Code</returns>
        public static int GetImage(byte[] out_pImage, out int ImageLen, IMAGE_FORMAT Format, int CompressionRatio)
        {
            // IMAGE_FORMAT is also marshalled by ordinal, running from BMP = 0 to
            // FIR_JPEG2000_V2011 = 9, so its member order is part of the native contract. The
            // caller allocates out_pImage; the parameter note recommends at least 153760 bytes.
            // ImageLen then gives the bytes actually written. CompressionRatio applies to the
            // compressed formats.
            return Dll.Finger_Auth_GetImage(out_pImage, out ImageLen, Format, CompressionRatio);
        }
        /// <summary>
        /// This function is used to retrieve the current FPS rate during capture. 
        /// </summary>
        /// <param name="out_pFPS"> Sensor capture speed Frame per seconds.</param>
        /// <returns>OK - On Success, otherwise Error Code.</returns>
        public static int GetFPS(out float out_pFPS)
        {
            // out_pFPS is meaningful only during a capture and only when the return value is OK.
            return Dll.GetFPS(out out_pFPS);
        }
        /// <summary>
        /// This function is used to retrieve the error description.
        /// </summary>
        /// <param name="errorNo">Error Code</param>
        /// <returns>Returns the pointer to the string, contains the errorcode description.</returns>
        public static IntPtr GetErrDescription(int errorNo)
        {
            // This returns a raw pointer to a native string, not a managed string. Convert it with
            // a Marshal.PtrToString method and do not free it here, since the wrapper never
            // allocated it.
            return Dll.Finger_Auth_GetErrDescription(errorNo);
        }
        /// <summary>
        /// This function used to enable the error log.
        /// </summary>
        /// <param name="eLogLevel">LOG_LEVEL parameter to set the log type.(MorFin_Auth_LOG_LEVEL_OFF - No logs, MorFin_Auth_LOG_LEVEL_ERROR - Capture Error Log)</param>
        /// <param name="pFilePath">The memory referenced by Path holds the null-terminated string containing the location where you wish to create the log file.</param>
        /// <returns>OK - If Successful, otherwise Error Code.</returns>
        public static int EnableLogs(MorFin_Auth_LOG_LEVEL eLogLevel, string pFilePath)
        {
            // The log level is passed as its ordinal: OFF = 0, ERROR = 1. pFilePath is marshalled
            // as a string for the native side to open, so the location must be writable by the
            // process.
            return Dll.Finger_Auth_EnableLogs(eLogLevel, pFilePath);
        }
        /// <summary>
        /// This function is used to retrieve the Connected Device List.
        /// </summary>
        /// <param name="DeviceList">DEVICE_LIST is a structure that is pointed to by DeviceList.This structure contains the list of connected device models.</param>
        /// <param name="DeviceCnt">Number of Connected devices are filled in DeviceCnt</param>
        /// <returns>OK - If Successful, otherwise Error Code.</returns>
        public static int GetConnectedDevices(DEVICE_LIST[] DeviceList, out int DeviceCnt)
        {
            // The caller allocates DeviceList with enough elements. Each element marshals as a
            // fixed 12-char ANSI model name. DeviceCnt gives how many entries were filled, and
            // entries past DeviceCnt are not meaningful. With no device connected, expect a count
            // of 0 or an error code.
            return Dll.Finger_Auth_GetDeviceList(DeviceList, out DeviceCnt);
        }

        /// <summary>
        /// This function is used to retrieve the Supported Device List.
        /// </summary>
        /// <param name="DeviceList">DEVICE_LIST is a structure that is pointed to by DeviceList.This structure contains the list of supported device models.</param>
        /// <param name="DeviceCnt">Number of Supported devices are filled in DeviceCnt</param>
        /// <returns>OK - If Successful, otherwise Error Code.</returns>
        public static int GetSupportedDevices(DEVICE_LIST[] DeviceList, out int DeviceCnt)
        {
            // The same buffer rules apply as for GetConnectedDevices. Size the array for the whole
            // supported-model list, not just the devices currently connected.
            return Dll.Finger_Auth_GetSupportedDeviceList(DeviceList, out DeviceCnt);
        }


        /// <summary>
        /// This function delegate is used as a callback for device detection. 
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DEVICE_DETECTION(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus);

        /// <summary>
        /// This function is used to register the device detection callback.
        /// </summary>
        /// <param name="p_DEVICE_DETECTION">Function Callback to be registered for device detection. </param>
        public static int RegisterDetectionCallback(DEVICE_DETECTION p_DEVICE_DETECTION)
        {
            // Only a function pointer reaches native code, so the caller must hold a reference to
            // p_DEVICE_DETECTION for as long as it stays registered. If the delegate is
            // garbage-collected, later connect or disconnect notifications call into freed memory.
            // This delegate is StdCall, unlike the Cdecl capture callbacks; it must match what the
            // native library expects, or the stack is corrupted on return.
            return Dll.Finger_Auth_RegisterDetectionCallback(p_DEVICE_DETECTION);
        }


        /// <summary>
        /// This function delegate is used as a position detection callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FINGER_POSITION_DETECTION(
                                       Int32 ErrorCode,
                                       FINGER_POSITION out_FingerPos);


        /// <summary>
        /// This function is used to register the position detection callback.
        /// </summary>
        /// <param name="p_FINGER_POS_DETECTION">Function Callback to be registered for device position detection.</param>
        /// <returns>OK - On success, otherwise Error code.</returns>
        public static int RegisterFingerPostionDetectionCallback(FINGER_POSITION_DETECTION p_FINGER_POS_DETECTION)
        {
            // The same lifetime rule applies: keep the FINGER_POSITION_DETECTION delegate
            // referenced for as long as it stays registered. It is StdCall, like DEVICE_DETECTION.
            // out_FingerPos arrives as the ordinal of FINGER_POSITION, so that enum's member order
            // must match the native values.
            return Dll.Finger_Auth_RegisterFingerPostionDetectionCallback(p_FINGER_POS_DETECTION);
        }
    }
}
