/*
 * Tests each MorFinAuth call with xUnit against a scanner library whose connected scanners come
 * from the folder named by SCANNER_STUB_DIR. In these tests, a MODEL.pgm file there stands for a
 * plugged-in scanner of that model, with its pixels as the print on the platen; an empty file
 * stands for an empty platen. The constructor gives each test a fresh temporary folder and
 * wrapper, and Dispose closes the scanner, turns native logging off and deletes the folder.
 * Helpers draw synthetic prints, open FS256 and capture a template. Because callbacks arrive on
 * other threads, WaitFor polls for their effects and Collect locks the lists they fill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MorFin_Auth;
using Xunit;

// The scanner folder and the native state are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(MorFin_Auth.Tests.QuietExit))]

namespace MorFin_Auth.Tests
{
    /// <summary>
    /// Disposed after the last test. Mono crashes when a native thread calls into it while it
    /// shuts down, so this lets the stand-in's watcher (every 100 ms) report the last test's
    /// unplug first; and it waits on a Task.Delay, so that Mono's timer has started before the
    /// runner's own timer at exit, where starting it races the shutdown.
    /// </summary>
    public class QuietExit : IDisposable
    {
        public void Dispose()
        {
            // 1000 ms spans ten of the watcher's 100 ms rounds.
            Task.Delay(1000).Wait();
        }
    }

    /// <summary>
    /// The wrapper's jobs, each through new MorFinAuth() over the scanner stand-in, with prints
    /// drawn here into a fresh folder named by SCANNER_STUB_DIR.
    /// </summary>
    public class MorFinAuthTests : IDisposable
    {
        const int Width = 256;
        const int Height = 360;
        static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// folder name.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), "morfin-tests-" + Guid.NewGuid().ToString("N"));
        readonly MorFinAuth Auth;

        public MorFinAuthTests()
        {
            Directory.CreateDirectory(Folder);
            // The variable is process-wide, which is one reason the tests run one at a time. It is
            // set before the wrapper is constructed.
            Environment.SetEnvironmentVariable("SCANNER_STUB_DIR", Folder);
            Auth = new MorFinAuth();
        }

        public void Dispose()
        {
            // The return code is ignored, because many tests never open a scanner or have already
            // closed it.
            Auth.Uninit();
            // Logging is turned off before the folder is deleted, because the EnableLogs test
            // points the native log into that folder.
            Auth.EnableLogs(MorFin_Auth_LOG_LEVEL.MorFin_Auth_LOG_LEVEL_OFF, "");
            Directory.Delete(Folder, true);
        }

        string PrintPath(string model)
        {
            return Path.Combine(Folder, model + ".pgm");
        }

        /// <summary>
        /// Writes MODEL.pgm: ridges 9 pixels apart, rings round (x, y) or straight, inside an
        /// ellipse there; dark on white, or faint (grey 200 to 230).
        /// </summary>
        void Print(string model, int x = Width / 2, int y = Height / 2, int radius = 110, bool rings = true, bool faint = false)
        {
            byte[] pixels = new byte[Width * Height];
            for (int row = 0; row < Height; row++)
            {
                for (int col = 0; col < Width; col++)
                {
                    // Dividing dy by 1.4 stretches the shape vertically. With radius 110, the
                    // ellipse reaches 110 pixels left and right of (x, y) and 154 up and down.
                    double dx = col - x, dy = (row - y) / 1.4;
                    // A cosine with period 9 is taken of the distance from (x, y) for rings, or of
                    // the column for straight ridges, which gives vertical stripes. ridge runs
                    // from 0 to 1.
                    double ridge = 0.5 + 0.5 * Math.Cos(2 * Math.PI * (rings ? Math.Sqrt(dx * dx + dy * dy) : col) / 9);
                    bool inside = dx * dx + dy * dy <= radius * radius;
                    // Pixels outside the ellipse are white (255). Inside, a faint print maps ridge
                    // to 200 to 230, and a dark one maps it to 0 to 255, truncated by the byte
                    // cast.
                    pixels[row * Width + col] = (byte)(!inside ? 255 : faint ? 200 + 30 * ridge : 255 * ridge);
                }
            }
            // Binary PGM: the header "P5\n256 360\n255\n" is followed by 92160 row-major bytes,
            // one per pixel.
            byte[] header = Encoding.ASCII.GetBytes("P5\n" + Width + " " + Height + "\n255\n");
            File.WriteAllBytes(PrintPath(model), header.Concat(pixels).ToArray());
        }

        void Open()
        {
            FINGER_DEVICE_INFO info = new FINGER_DEVICE_INFO();
            // Succeeds only when an FS256 file is in the folder; Init of a model without a file
            // fails.
            Assert.Equal(0, Auth.Init("FS256", ref info, ""));
        }

        byte[] CaptureTemplate(TEMPLATE_FORMAT format)
        {
            int quality;
            int nfiq;
            byte[] template;
            // 2000 ms is the timeout, as the timeout test shows for 1000.
            Assert.Equal(0, Auth.AutoCapture(out quality, out nfiq, 2000, 40));
            Assert.Equal(0, Auth.GetTemplate(out template, format, 0));
            return template;
        }

        static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 3000 ms. The condition is evaluated once more on return,
            // so it still counts if it became true during the last sleep.
            while (!condition() && watch.ElapsedMilliseconds < 3000)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        static void Collect<T>(List<T> list, T item)
        {
            // Locks the list itself, the same object a test body locks before reading it.
            lock (list)
            {
                list.Add(item);
            }
        }

        [Fact]
        public void Start_WritesNativeFilesAndRegistersCallbacks_InASecondWrapperToo()
        {
            // Both native DLLs must have been written no earlier than two seconds before the test
            // began.
            DateTime before = DateTime.Now.AddSeconds(-2);
            Print("FS256");
            MorFinAuth second = new MorFinAuth();
            List<string> events = new List<string>();
            second.OnDeviceDetection += (DeviceName, dvcStatus) => Collect(events, DeviceName + " " + dvcStatus);

            Assert.True(File.GetLastWriteTime(Path.Combine(AppDir, "Morfin_Auth_Core.dll")) > before);
            Assert.True(File.GetLastWriteTime(Path.Combine(AppDir, "iengine_ansi_iso.dll")) > before);
            // The second wrapper's own handler receives FS256's connection, even though the
            // fixture's wrapper already exists.
            Assert.True(WaitFor(() => events.Contains("FS256 EVENT_CONNECTED")));
            string version;
            Assert.Equal(0, second.GetSDKVersion(out version));
        }

        [Fact]
        public void GetSDKVersion_GivesTheVersionTextAlone()
        {
            string version;
            Assert.Equal(0, Auth.GetSDKVersion(out version));
            Assert.Equal("FS-STUB 1.0.0", version);
        }

        [Fact]
        public void GetSupportedDevices_LeavesOutMarc30AndMarc31()
        {
            List<string> models = new List<string>();
            Assert.Equal(0, Auth.GetSupportedDevices(models));
            Assert.Equal(new[] { "FS256", "FS320" }, models);
        }

        [Fact]
        public void GetConnectedDevices_ListsThePrintsInTheFolder_AndIsConnectedAgrees()
        {
            Print("FS256");
            // An empty MARC30 file is not listed, so unsupported models stay out even when
            // present.
            File.WriteAllBytes(PrintPath("MARC30"), new byte[0]);
            List<string> models = new List<string>();

            Assert.Equal(0, Auth.GetConnectedDevices(models));
            Assert.Equal(new[] { "FS256" }, models);
            // Lowercase "fs256" is found too, so the model name is matched without regard to case.
            Assert.Equal(0, Auth.IsConnected("fs256"));
            Assert.NotEqual(0, Auth.IsConnected("FS320"));
        }

        [Fact]
        public void Init_FillsTheDeviceInfo_GetDeviceInfoGivesItAgain_UninitCloses()
        {
            Print("FS256");
            FINGER_DEVICE_INFO info = new FINGER_DEVICE_INFO();

            // null is accepted for the third argument here, while the other tests pass "".
            Assert.Equal(0, Auth.Init("FS256", ref info, null));
            Assert.Equal("FS256", info.Model);
            Assert.NotEmpty(info.SerialNo);
            // 256 x 360 is the size of the drawn print.
            Assert.Equal(new[] { 256, 360, 500 }, new[] { info.Width, info.Height, info.DPI });
            Assert.Equal(info, Auth.GetDeviceInfo());
            Assert.Equal(0, Auth.Uninit());
            // Fails because the scanner is already closed.
            Assert.NotEqual(0, Auth.Uninit());
        }

        [Fact]
        public void AutoCapture_GivesQualityAndNfiq_WithPreviewBitmapsOfTheSensorsSize()
        {
            Print("FS256");
            Open();
            List<Bitmap> previews = new List<Bitmap>();
            Auth.OnPreview += (ObjCaptureData) => Collect(previews, ObjCaptureData.AutoCaptureBitmap);
            int quality;
            int nfiq;

            Assert.Equal(0, Auth.AutoCapture(out quality, out nfiq, 2000, 40));
            Assert.InRange(quality, 60, 100);
            Assert.InRange(nfiq, 1, 2);
            // Previews may arrive after AutoCapture has returned, so the test waits for them.
            Assert.True(WaitFor(() => previews.Count > 0));
            lock (previews)
            {
                Assert.All(previews, bitmap => Assert.Equal(new Size(Width, Height), bitmap.Size));
            }
        }

        [Fact]
        public void StartCapture_ReturnsAtOnce_ThenOneCompletionWithQualityAndNfiq()
        {
            // An empty file means a connected scanner with nothing on the platen, so the capture
            // cannot finish until Print below.
            File.WriteAllBytes(PrintPath("FS256"), new byte[0]);
            Open();
            List<CaptureData> completions = new List<CaptureData>();
            int previews = 0;
            MorFinAuth.OnCaptureCompletedDataHandler collect = (ObjCaptureData) => Collect(completions, ObjCaptureData);
            Auth.OnCaptureCompleted += collect;
            Auth.OnPreview += (ObjCaptureData) => Interlocked.Increment(ref previews);

            Assert.Equal(0, Auth.StartCapture(3000, 40));
            // Proves StartCapture returned before any capture finished.
            Assert.Empty(completions);
            Print("FS256");
            Assert.True(WaitFor(() => completions.Count > 0));
            // The extra 200 ms lets a second completion arrive, if there is one, before
            // Assert.Single checks that there is exactly one.
            Thread.Sleep(200);
            CaptureData completed = Assert.Single(completions);
            Assert.Equal(0, completed.ErrorCode);
            Assert.InRange(completed.Quality, 60, 100);
            Assert.InRange(completed.Nfiq, 1, 2);
            Assert.True(previews > 0);

            // With no completion handler the capture still ends, and the program goes on.
            Auth.OnCaptureCompleted -= collect;
            int quality;
            int nfiq;
            Assert.Equal(0, Auth.StartCapture(3000, 40));
            // AutoCapture is retried until it succeeds, which shows the handler-less capture has
            // released the scanner.
            Assert.True(WaitFor(() => Auth.AutoCapture(out quality, out nfiq, 1000, 40) == 0));
        }

        [Fact]
        public void OnFingerPosition_FollowsThePrintOnThePlaten()
        {
            File.WriteAllBytes(PrintPath("FS256"), new byte[0]);
            Open();
            List<FINGER_POSITION> positions = new List<FINGER_POSITION>();
            List<CaptureData> completions = new List<CaptureData>();
            Auth.OnFingerPosition += (ObjCaptureData) => Collect(positions, ObjCaptureData.FingerPosition);
            Auth.OnCaptureCompleted += (ObjCaptureData) => Collect(completions, ObjCaptureData);

            Assert.Equal(0, Auth.StartCapture(5000, 40));
            Assert.True(WaitFor(() => positions.Contains(FINGER_POSITION.PLACE_FINGER)));
            // With x 50 and radius 50, the print covers columns 0 to 100, left of the 256-column
            // centre at 128.
            Print("FS256", x: 50, radius: 50);
            Assert.True(WaitFor(() => positions.Contains(FINGER_POSITION.POSITION_LEFT)));
            // With y 300 and radius 50, the vertical half-extent is 70, so the print covers rows
            // 230 to 359, at the bottom of the 360-row frame.
            Print("FS256", y: 300, radius: 50);
            Assert.True(WaitFor(() => positions.Contains(FINGER_POSITION.POSITION_NOT_IN_BOTTOM)));
            // A centred print completes the capture, and the last position reported before
            // completion is POSITION_OK.
            Print("FS256");
            Assert.True(WaitFor(() => completions.Count > 0));
            Assert.Equal(0, completions[0].ErrorCode);
            Assert.Equal(FINGER_POSITION.POSITION_OK, positions.Last());
        }

        [Fact]
        public void OnDeviceDetection_ReportsPlugAndUnplug()
        {
            List<string> events = new List<string>();
            Auth.OnDeviceDetection += (DeviceName, dvcStatus) => Collect(events, DeviceName + " " + dvcStatus);

            Print("FS320");
            Assert.True(WaitFor(() => events.Contains("FS320 EVENT_CONNECTED")));
            // Deleting the file is the unplug, just as writing it was the plug.
            File.Delete(PrintPath("FS320"));
            Assert.True(WaitFor(() => events.Contains("FS320 EVENT_DISCONNECTED")));
        }

        [Fact]
        public void GetTemplate_GivesATemplateOfTheLastCapture()
        {
            Print("FS256");
            Open();
            Assert.NotEmpty(CaptureTemplate(TEMPLATE_FORMAT.ANSI_V378));
        }

        [Fact]
        public void GetImage_GivesTheLastCaptureAsBmpOrRaw_AndRefusesOtherFormats()
        {
            Print("FS256");
            Open();
            // The template format does not matter here; GetImage reads the image from this
            // capture.
            CaptureTemplate(TEMPLATE_FORMAT.FMR_V2011);
            byte[] image;

            Assert.Equal(0, Auth.GetImage(out image, IMAGE_FORMAT.BMP, 0));
            using (Bitmap bitmap = new Bitmap(new MemoryStream(image)))
            {
                Assert.Equal(new Size(Width, Height), bitmap.Size);
            }
            Assert.Equal(0, Auth.GetImage(out image, IMAGE_FORMAT.RAW, 0));
            // RAW holds one byte per pixel: 256 x 360 = 92160.
            Assert.Equal(Width * Height, image.Length);
            Assert.NotEqual(0, Auth.GetImage(out image, IMAGE_FORMAT.WSQ, 0));
        }

        [Fact]
        public void MatchTemplate_ScoresOnePrintHigh_AndDifferentPrintsLow()
        {
            Print("FS256");
            Open();
            byte[] first = CaptureTemplate(TEMPLATE_FORMAT.ANSI_V378);
            byte[] again = CaptureTemplate(TEMPLATE_FORMAT.ANSI_V378);
            // Straight stripes make a different print from the rings, which is why the low score
            // range applies to it.
            Print("FS256", rings: false);
            byte[] other = CaptureTemplate(TEMPLATE_FORMAT.ANSI_V378);
            int score;

            Assert.Equal(0, Auth.MatchTemplate(first, first.Length, again, again.Length, out score, TEMPLATE_FORMAT.ANSI_V378));
            Assert.InRange(score, 90, 100);
            Assert.Equal(0, Auth.MatchTemplate(first, first.Length, other, other.Length, out score, TEMPLATE_FORMAT.ANSI_V378));
            Assert.InRange(score, 0, 30);
        }

        [Fact]
        public void GetErrDescription_HasATextForEachErrorCode()
        {
            FINGER_DEVICE_INFO info = new FINGER_DEVICE_INFO();
            int quality;
            int nfiq;
            // Six failures: FS320 with no file, an unsupported name, Init of an absent scanner,
            // AutoCapture with nothing open, StopCapture with nothing running, and an unknown
            // code.
            int[] codes = { Auth.IsConnected("FS320"), Auth.IsConnected("NONE"), Auth.Init("FS320", ref info, ""),
                Auth.AutoCapture(out quality, out nfiq, 1000, 40), Auth.StopCapture(), -12345 };

            Assert.DoesNotContain(0, codes);
            Assert.All(codes, code => Assert.NotEmpty(Auth.GetErrDescription(code)));
            // Codes may repeat, but distinct codes must give distinct descriptions.
            Assert.Equal(codes.Distinct().Count(), codes.Select(code => Auth.GetErrDescription(code)).Distinct().Count());
        }

        [Fact]
        public void EnableLogs_AppendsNativeErrorsAtError_NoneAtOff()
        {
            string log = Path.Combine(Folder, "native.log");

            Assert.Equal(0, Auth.EnableLogs(MorFin_Auth_LOG_LEVEL.MorFin_Auth_LOG_LEVEL_ERROR, log));
            int code = Auth.IsConnected("FS320");
            // The log must contain the failing code's number as text.
            Assert.Contains(code.ToString(), File.ReadAllText(log));
            Assert.Equal(0, Auth.EnableLogs(MorFin_Auth_LOG_LEVEL.MorFin_Auth_LOG_LEVEL_OFF, log));
            // The length is taken at OFF, so an unchanged length after the next failure shows
            // nothing more was written.
            long length = new FileInfo(log).Length;
            Auth.IsConnected("FS320");
            Assert.Equal(length, new FileInfo(log).Length);
            // The "missing" folder does not exist, and EnableLogs fails rather than creating it.
            Assert.NotEqual(0, Auth.EnableLogs(MorFin_Auth_LOG_LEVEL.MorFin_Auth_LOG_LEVEL_ERROR, Path.Combine(Folder, "missing", "native.log")));
        }

        [Fact]
        public void WriteLog_RecordsAFailedCallBesideTheApplication()
        {
            // The managed log is written per hour, in a file named yyyyMMddHH.txt under
            // MorFin_Auth_CSharp_Log beside the application.
            string log = Path.Combine(AppDir, "MorFin_Auth_CSharp_Log", DateTime.Now.ToString("yyyyMMddHH") + ".txt");
            // Only text added after this length is searched, so entries from earlier runs in the
            // same hour do not count.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;

            // Assert.Throws needs exactly Exception, and the NullReferenceException underneath it
            // is what gets logged.
            Assert.Throws<Exception>(() => Auth.IsConnected(null));
            Assert.Contains("MorFin_Auth.IsConnected: System.NullReferenceException", File.ReadAllText(log).Substring((int)before));
        }

        [Fact]
        public void Captures_AreRefusedWithoutAnOpenScanner()
        {
            Print("FS256");
            FINGER_DEVICE_INFO info = new FINGER_DEVICE_INFO();
            int quality;
            int nfiq;

            // No FS320 file exists, so Init fails.
            Assert.NotEqual(0, Auth.Init("FS320", ref info, ""));
            Open();
            Assert.Equal(0, Auth.Uninit());
            // After Uninit, both capture calls fail until the scanner is opened again.
            Assert.NotEqual(0, Auth.AutoCapture(out quality, out nfiq, 1000, 40));
            Assert.NotEqual(0, Auth.StartCapture(1000, 40));
        }

        [Fact]
        public void AutoCapture_TimesOut_OnAnEmptyPlatenAndOnAFaintPrint()
        {
            File.WriteAllBytes(PrintPath("FS256"), new byte[0]);
            Open();
            int quality;
            int nfiq;
            Stopwatch watch = Stopwatch.StartNew();

            int code = Auth.AutoCapture(out quality, out nfiq, 1000, 40);
            Assert.Contains("timed out", Auth.GetErrDescription(code));
            // Elapsed time of at least 1000 ms shows that the full timeout was waited before the
            // code came back.
            Assert.True(watch.ElapsedMilliseconds >= 1000);
            Print("FS256", faint: true);
            // The faint print, greys 200 to 230, gives the same timeout code as an empty platen.
            Assert.Equal(code, Auth.AutoCapture(out quality, out nfiq, 1000, 40));
        }

        [Fact]
        public void StopCapture_EndsARunningCapture_WithItsStoppedCode()
        {
            File.WriteAllBytes(PrintPath("FS256"), new byte[0]);
            Open();
            List<CaptureData> completions = new List<CaptureData>();
            Auth.OnCaptureCompleted += (ObjCaptureData) => Collect(completions, ObjCaptureData);

            Assert.Equal(0, Auth.StartCapture(10000, 40));
            // The 200 ms lets the capture get under way before it is stopped.
            Thread.Sleep(200);
            Assert.Equal(0, Auth.StopCapture());
            Assert.True(WaitFor(() => completions.Count > 0));
            Assert.Contains("stopped", Auth.GetErrDescription(completions[0].ErrorCode));
            // Nothing is running any more, so a second StopCapture fails.
            Assert.NotEqual(0, Auth.StopCapture());
        }

        [Fact]
        public void GetTemplateAndGetImage_FailBeforeAnyCapture()
        {
            Print("FS256");
            Open();
            byte[] template;
            byte[] image;

            Assert.NotEqual(0, Auth.GetTemplate(out template, TEMPLATE_FORMAT.ANSI_V378, 0));
            // On failure, the out template is left null.
            Assert.Null(template);
            Assert.NotEqual(0, Auth.GetImage(out image, IMAGE_FORMAT.BMP, 0));
        }

        [Fact]
        public void MatchTemplate_RefusesTemplatesOfAnotherFormat()
        {
            Print("FS256");
            Open();
            byte[] iso = CaptureTemplate(TEMPLATE_FORMAT.FMR_V2005);
            byte[] ansi = CaptureTemplate(TEMPLATE_FORMAT.ANSI_V378);
            int score;

            // The FMR_V2005 template is refused under ANSI_V378, whether it is paired with an ANSI
            // template or with itself.
            Assert.NotEqual(0, Auth.MatchTemplate(iso, iso.Length, ansi, ansi.Length, out score, TEMPLATE_FORMAT.ANSI_V378));
            Assert.NotEqual(0, Auth.MatchTemplate(iso, iso.Length, iso, iso.Length, out score, TEMPLATE_FORMAT.ANSI_V378));
        }
    }
}
