/*
 * Runs the MorFin_Auth wrapper once from start to finish as a console program. It subscribes
 * handlers, prints the SDK version and the supported and connected scanners, opens the first
 * connected one, turns on native error logging, runs CaptureAndMatch and closes the scanner with
 * Uninit. Each wrapper call returns an int code that goes through Check, which prints failures and
 * turns the code into a bool. The handlers run off Main's thread and share data with it only
 * through the static fields: PreviewCount through Interlocked, and the completed capture through
 * Completed and CaptureCompleted. Main returns 1 when listing or opening fails, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MorFin_Auth;

namespace Example
{
    /// <summary>
    /// Opens the first connected scanner, captures a print twice (blocking, then with events),
    /// and prints what each call of the wrapper gives.
    /// </summary>
    class Program
    {
        static MorFinAuth Auth;
        static int PreviewCount;
        static CaptureData LastPreview;
        /// <summary>
        /// The cast -1 gives a starting value, so the first report compares unequal and is printed,
        /// unless the scanner itself reports that value.
        /// </summary>
        static FINGER_POSITION LastPosition = (FINGER_POSITION)(-1);
        static CaptureData Completed;
        /// <summary>
        /// Created unset, and only the OnCaptureCompleted handler sets it. Completed is assigned
        /// before Set, so the thread released by WaitOne reads the finished capture.
        /// </summary>
        static ManualResetEvent CaptureCompleted = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            Auth = new MorFinAuth();
            Auth.OnDeviceDetection += (DeviceName, dvcStatus) => Console.WriteLine("Device " + DeviceName + ": " + dvcStatus);
            Auth.OnPreview += (ObjCaptureData) =>
            {
                // Interlocked is used because previews arrive on other threads while PrintPreviews
                // swaps the count back to zero.
                Interlocked.Increment(ref PreviewCount);
                LastPreview = ObjCaptureData;
            };
            Auth.OnFingerPosition += (ObjCaptureData) =>
            {
                // Printed only when it changes, not at every frame.
                if (ObjCaptureData.FingerPosition != LastPosition)
                {
                    LastPosition = ObjCaptureData.FingerPosition;
                    Console.WriteLine("Finger position: " + LastPosition);
                }
            };
            Auth.OnCaptureCompleted += (ObjCaptureData) =>
            {
                Completed = ObjCaptureData;
                CaptureCompleted.Set();
            };

            string version;
            if (Check("GetSDKVersion", Auth.GetSDKVersion(out version)))
            {
                Console.WriteLine("SDK version: " + version);
            }
            List<string> supported = new List<string>();
            if (Check("GetSupportedDevices", Auth.GetSupportedDevices(supported)))
            {
                Console.WriteLine("Supported scanners: " + string.Join(", ", supported));
            }
            List<string> connected = new List<string>();
            if (!Check("GetConnectedDevices", Auth.GetConnectedDevices(connected)))
            {
                return 1;
            }
            // An empty list is a normal ending, so the program returns 0 rather than 1.
            if (connected.Count == 0)
            {
                Console.WriteLine("No scanner is connected.");
                return 0;
            }
            Console.WriteLine("Connected scanners: " + string.Join(", ", connected));

            FINGER_DEVICE_INFO deviceInfo = new FINGER_DEVICE_INFO();
            // The empty third argument is accepted by Init, as the tests also show. The deviceInfo
            // filled here is replaced at once by GetDeviceInfo's copy.
            if (!Check("Init", Auth.Init(connected[0], ref deviceInfo, "")))
            {
                return 1;
            }
            deviceInfo = Auth.GetDeviceInfo();
            Console.WriteLine("Device: " + deviceInfo.Make + " " + deviceInfo.Model + ", serial " + deviceInfo.SerialNo + ", firmware " + deviceInfo.Firmware
                + ", " + deviceInfo.Width + " x " + deviceInfo.Height + " at " + deviceInfo.DPI + " dpi");
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MorFin_Auth_Native.log");
            // If logging cannot start, the failure is only printed and the capture still goes
            // ahead.
            if (Check("EnableLogs", Auth.EnableLogs(MorFin_Auth_LOG_LEVEL.MorFin_Auth_LOG_LEVEL_ERROR, logPath)))
            {
                Console.WriteLine("Native errors are logged to " + logPath);
            }

            CaptureAndMatch();
            // Reached whether or not CaptureAndMatch succeeded, because every failure there simply
            // returns to this point.
            Check("Uninit", Auth.Uninit());
            return 0;
        }

        /// <summary>
        /// AutoCapture and its template and image, then StartCapture and a match of the two templates.
        /// </summary>
        static void CaptureAndMatch()
        {
            int quality;
            int nfiq;
            Console.WriteLine("AutoCapture: place a finger on the scanner.");
            // Blocks until a print is taken or the 10000 ms timeout passes. It fills quality and
            // nfiq, and GetTemplate and GetImage below then read from this capture.
            if (!Check("AutoCapture", Auth.AutoCapture(out quality, out nfiq, 10000, 40)))
            {
                return;
            }
            Console.WriteLine("AutoCapture: quality " + quality + ", NFIQ " + nfiq);
            PrintPreviews();
            byte[] firstTemplate;
            if (!Check("GetTemplate", Auth.GetTemplate(out firstTemplate, TEMPLATE_FORMAT.ANSI_V378, 0)))
            {
                return;
            }
            Console.WriteLine("Template: " + firstTemplate.Length + " bytes");
            byte[] image;
            if (Check("GetImage", Auth.GetImage(out image, IMAGE_FORMAT.BMP, 0)))
            {
                string imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "capture.bmp");
                File.WriteAllBytes(imagePath, image);
                Console.WriteLine("Image saved to " + imagePath);
            }

            Console.WriteLine("StartCapture: place the same finger again.");
            // Returns at once. The result comes through OnCaptureCompleted, which sets
            // CaptureCompleted.
            if (!Check("StartCapture", Auth.StartCapture(10000, 40)))
            {
                return;
            }
            // The 15000 ms wait is 5000 ms longer than the capture's own 10000 ms timeout. A
            // capture that times out therefore still reports its code through the handler first,
            // and StopCapture is called only when nothing came.
            if (!CaptureCompleted.WaitOne(15000))
            {
                Console.WriteLine("StartCapture: no completion in time");
                Check("StopCapture", Auth.StopCapture());
                return;
            }
            // The error code carried by the event is checked like a returned one, because a
            // capture that ended with an error still raises the completion.
            if (!Check("OnCaptureCompleted", Completed.ErrorCode))
            {
                return;
            }
            Console.WriteLine("OnCaptureCompleted: quality " + Completed.Quality + ", NFIQ " + Completed.Nfiq);
            PrintPreviews();
            byte[] secondTemplate;
            int score;
            // The && means MatchTemplate runs only with a second template in hand. Both templates
            // use ANSI_V378, since matching refuses templates of another format.
            if (Check("GetTemplate", Auth.GetTemplate(out secondTemplate, TEMPLATE_FORMAT.ANSI_V378, 0))
                && Check("MatchTemplate", Auth.MatchTemplate(firstTemplate, firstTemplate.Length, secondTemplate, secondTemplate.Length, out score, TEMPLATE_FORMAT.ANSI_V378)))
            {
                Console.WriteLine("Match score: " + score);
            }
        }

        static void PrintPreviews()
        {
            // The previews are raised on threads of their own: give the last ones time to arrive.
            Thread.Sleep(200);
            // Exchange reads the count and resets it in one step, so the next capture's count
            // starts at zero.
            int count = Interlocked.Exchange(ref PreviewCount, 0);
            CaptureData preview = LastPreview;
            // There may be no preview yet, or a preview without a bitmap. Either way, nothing is
            // printed.
            if (preview != null && preview.AutoCaptureBitmap != null)
            {
                Console.WriteLine("Previews: " + count + ", last " + preview.AutoCaptureBitmap.Width + " x " + preview.AutoCaptureBitmap.Height);
            }
        }

        /// <summary>
        /// Prints a non-zero code with its description; true when the call succeeded.
        /// </summary>
        static bool Check(string call, int errorCode)
        {
            // Zero is the only success code. For any other code, GetErrDescription supplies the
            // printed text.
            if (errorCode != 0)
            {
                Console.WriteLine(call + " failed: " + errorCode + " " + Auth.GetErrDescription(errorCode));
            }
            return errorCode == 0;
        }
    }
}
