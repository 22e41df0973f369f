/*
 * P/Invoke entry points into the native fingerprint library. Each method binds to an export of the
 * same name and, except the error description, returns an int status code. Output buffers are byte
 * arrays that the caller allocates, and the native side fills them. Capture and detection
 * functions take delegates that are marshalled as function pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace MorFin_Auth
{
    class Dll
    {
        /// <summary>
        /// The library is loaded on the first call to any import below, using the platform's DLL
        /// search, which includes the application folder.
        /// </summary>
        const string DllName = "Morfin_Auth_Core.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void NATIVE_PREVIEW_CALLBACK(int ErrorCode, int Quality, IntPtr PreviewImage, int PreviewImageLen);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void NATIVE_CAPTURE_COMPLETE_CALLBACK(int ErrorCode, int Quality, int NFIQ);


        /// <summary>
        /// The buffer's size isn't passed, so the caller must size the array for the longest
        /// version text.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_GetVersion(byte[] ver);

        /// <summary>
        /// The product name goes as raw bytes, with its length in a separate argument.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_IsDeviceConnected(int fd, byte[] pcProductName, int ProductNameLen);
      
        /// <summary>
        /// Passed by reference so that the native side fills the struct in place.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_InitDevice(int fd, byte[] pcProductName, int ProductNameLen, ref FINGER_DEVICE_INFO StDeviceInfo, byte[] pcClientKey);
   
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_UninitDevice();

        /// <summary>
        /// The marshaller doesn't keep these delegates alive after the call returns, so the caller
        /// must hold references to them while capture can still call back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_StartCapture(int Quality, int TimeOut,
            [MarshalAs(UnmanagedType.FunctionPtr)]MorFinAuthNative.PREVIEW_CALLBACK p_CapturePreviewCallBack,
            [MarshalAs(UnmanagedType.FunctionPtr)]MorFinAuthNative.CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack);
       
        /// <summary>
        /// Quality and NFIQ are set through out parameters when the call returns.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_AutoCapture(int minQuality, int TimeOut , out int Quality, out int NFIQ,
           [MarshalAs(UnmanagedType.FunctionPtr)]MorFinAuthNative.PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK);
   
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_StopCapture();
    
        /// <summary>
        /// out_pTemplate must be allocated beforehand, and TemplateLen gives how many bytes were
        /// written; GetImage below works the same way.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_GetTemplate(byte[] out_pTemplate, out int TemplateLen, TEMPLATE_FORMAT Format, int CompressionRatio);
    
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_GetImage(byte[] out_pImage, out int ImageLen, IMAGE_FORMAT Format, int CompressionRatio);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_MatchTemplate(byte[] probTemplate, int probTemplateLen, byte[] galleryTemplate, int galleryTemplateLen, out int MatchScore, TEMPLATE_FORMAT Format);


        /// <summary>
        /// This export has no Finger_Auth_ prefix, so the name must match the library's export
        /// exactly.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFPS(out float out_pFPS);
       
        /// <summary>
        /// Returns a raw pointer to native text, which the caller converts to a string.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Finger_Auth_GetErrDescription(int errorNo);
       
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_EnableLogs(MorFin_Auth_LOG_LEVEL eLogLevel, string pFilePath);

        /// <summary>
        /// [In, Out] copies the filled structs back into the array after the call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_GetDeviceList([In, Out] DEVICE_LIST[] DeviceList, out int DeviceCnt);
  
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_GetSupportedDeviceList([In, Out] DEVICE_LIST[] DeviceList, out int DeviceCnt);

        /// <summary>
        /// Registration outlasts this call, so the delegate must stay referenced for as long as
        /// detection events can arrive.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_RegisterDetectionCallback(MorFinAuthNative.DEVICE_DETECTION p_DEVICE_DETECTION);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finger_Auth_RegisterFingerPostionDetectionCallback(MorFinAuthNative.FINGER_POSITION_DETECTION p_FINGER_POS_DETECTION);


    }


}
