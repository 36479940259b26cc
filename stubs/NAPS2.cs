// Stand-in for NAPS2's scanning core. The TWAIN and WIA drivers scan folders: each folder under
// $STUB_SCANNERS/<driver name> is a scanner whose files are its sheets. The devices, the scanner's own
// dialog, the UI thread, notifications, language setting and 32-bit worker are plain stand-ins.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NAPS2.Scan;
using NAPS2.Scan.Exceptions;
using NAPS2.Scan.Images;
using NAPS2.Util;
using NAPS2.WinForms;
using NAPS2.Worker;
using Ninject;

namespace NAPS2
{
    public static class Paths {
        static string mTemp = Path.Combine(Path.GetTempPath(), "naps2");

        public static string Temp {
            get { Directory.CreateDirectory(mTemp); return mTemp; }
        }

        public static void SetTempDirectory(string ADirectory) {
            mTemp = ADirectory;
        }

        public static void ClearTemp() {
            foreach (string file in Directory.GetFiles(Temp)) {
                File.Delete(file);
            }
        }
    }
}

namespace NAPS2.DI.Modules
{
    public class CommonModule : NinjectModule {
        public override void Load(IServiceCollection AServices) {
            foreach (string name in new[] { "twain", "wia" }) {
                AServices.AddKeyedTransient<IScanDriver>(name, (p, k) => new ScanDriver(name));
            }
            AServices.AddSingleton<IScanDriverFactory, ScanDriverFactory>();
            AServices.AddSingleton<IScanPerformer, ScanPerformer>();
            AServices.AddSingleton<CultureInitializer>();
        }
    }

    public class WinFormsModule : NinjectModule {
        public override void Load(IServiceCollection AServices) {
            AServices.AddSingleton<IWorkerServiceFactory, WorkerServiceFactory>();
            AServices.AddSingleton<NotificationManager>();
        }
    }
}

namespace NAPS2.Scan
{
    public enum TwainImpl { Default, Legacy }

    public enum ScanBitDepth { C24Bit, Grayscale, BlackWhite }

    public enum ScanDpi { Dpi50 = 50, Dpi100 = 100, Dpi150 = 150, Dpi200 = 200, Dpi300 = 300, Dpi400 = 400, Dpi600 = 600, Dpi800 = 800, Dpi1200 = 1200 }

    public class ScanProfile {
        public string DriverName, ProxyDriverName;
        public TwainImpl TwainImpl;
        public bool UseNativeUI, FlipDuplexedPages;
        public ScanDevice Device;
        public ScanBitDepth BitDepth = ScanBitDepth.C24Bit;
        public ScanDpi Resolution = ScanDpi.Dpi200;
    }

    public class ScanDevice {
        public string ID, Name;
    }

    public class ScanParams {
        public bool NoUI, NoThumbnails;
    }

    public interface IScanDriver {
        object DialogParent { get; set; }
        ScanProfile ScanProfile { get; set; }
        List<ScanDevice> GetDeviceList();
        IEnumerable<ScannedImage> Scan();
    }

    public interface IScanDriverFactory {
        IScanDriver Create(string ADriverName);
    }

    public interface IScanPerformer {
        Task PerformScan(ScanProfile AProfile, ScanParams AParams, object ADialogParent, NotificationManager ANotify, Action<ScannedImage> AImageCallback, CancellationToken AToken);
    }

    public class ScanDriverFactory : IScanDriverFactory {
        IServiceProvider mProvider;

        public ScanDriverFactory(IServiceProvider AProvider) {
            mProvider = AProvider;
        }

        public IScanDriver Create(string ADriverName) {
            return mProvider.GetRequiredKeyedService<IScanDriver>(ADriverName);
        }
    }

    public class ScanPerformer : IScanPerformer {
        IScanDriverFactory mDriverFactory;

        public ScanPerformer(IScanDriverFactory ADriverFactory) {
            mDriverFactory = ADriverFactory;
        }

        public Task PerformScan(ScanProfile AProfile, ScanParams AParams, object ADialogParent, NotificationManager ANotify, Action<ScannedImage> AImageCallback, CancellationToken AToken) {
            return Task.Run(() => {
                IScanDriver driver = mDriverFactory.Create(AProfile.DriverName);
                driver.DialogParent = ADialogParent;
                driver.ScanProfile = AProfile;
                foreach (ScannedImage image in driver.Scan()) {
                    AImageCallback(image);
                }
            }, AToken);
        }
    }

    public class ScanDriver : IScanDriver {
        string mName;

        public ScanDriver(string AName) {
            mName = AName;
        }

        public object DialogParent { get; set; }
        public ScanProfile ScanProfile { get; set; }

        public List<ScanDevice> GetDeviceList() {
            string root = Environment.GetEnvironmentVariable("STUB_SCANNERS");
            string folder = root == null ? null : Path.Combine(root, mName);
            if (!Directory.Exists(folder)) {
                throw new ScanDriverException("The " + mName + " driver is not available");
            }
            return Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => new ScanDevice { ID = Path.GetFullPath(d), Name = Path.GetFileName(d) }).ToList();
        }

        public IEnumerable<ScannedImage> Scan() {
            int dpi = (int)ScanProfile.Resolution;
            bool second = false;
            foreach (string file in Directory.GetFiles(ScanProfile.Device.ID).OrderBy(f => f, StringComparer.Ordinal)) {
                using (Bitmap sheet = new Bitmap(file))
                using (Bitmap page = new Bitmap((int)(sheet.Width * dpi / sheet.HorizontalResolution), (int)(sheet.Height * dpi / sheet.VerticalResolution), PixelFormat.Format24bppRgb)) {
                    page.SetResolution(dpi, dpi);
                    using (Graphics graphics = Graphics.FromImage(page)) {
                        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                        if (ScanProfile.FlipDuplexedPages && second) {
                            graphics.TranslateTransform(page.Width, page.Height);
                            graphics.RotateTransform(180);
                        }
                        graphics.DrawImage(sheet, new Rectangle(0, 0, page.Width, page.Height));
                    }
                    if (ScanProfile.BitDepth != ScanBitDepth.C24Bit) {
                        ToLuminance(page);
                    }
                    second = !second;
                    yield return new ScannedImage(page);
                }
            }
        }

        // Grey puts the luminance into R, G and B; black and white makes it 0 or 255 at one half.
        void ToLuminance(Bitmap APage) {
            for (int y = 0; y < APage.Height; y++) {
                for (int x = 0; x < APage.Width; x++) {
                    Color color = APage.GetPixel(x, y);
                    double luminance = .299 * color.R + .587 * color.G + .114 * color.B;
                    int level = ScanProfile.BitDepth == ScanBitDepth.Grayscale ? (int)luminance : luminance < 127.5 ? 0 : 255;
                    APage.SetPixel(x, y, Color.FromArgb(level, level, level));
                }
            }
        }
    }
}

namespace NAPS2.Scan.Exceptions
{
    public class ScanDriverException : Exception {
        public ScanDriverException(string AMessage) : base(AMessage) {
        }
    }
}

namespace NAPS2.Scan.Images
{
    public class ScannedImage {
        public ScannedImage(Bitmap APage) {
            RecoveryFilePath = Path.Combine(Paths.Temp, Guid.NewGuid().ToString("N") + ".png");
            APage.Save(RecoveryFilePath, ImageFormat.Png);
        }

        public string RecoveryFilePath { get; }
    }
}

namespace NAPS2.Util
{
    public class Invoker {
        public static Invoker Current { get; set; } = new Invoker();

        public virtual void SafeInvoke(Action AAction) {
            // Runs the action at once on the calling thread, whereas NAPS2's Invoker passes it to
            // the UI thread.
            AAction();
        }
    }

    public class CultureInitializer {
        /// <summary>
        /// Leaves the thread's culture as it is, unlike NAPS2, which sets it from the configured
        /// language.
        /// </summary>
        public void InitCulture(Thread AThread) {
        }
    }
}

namespace NAPS2.WinForms
{
    public class NotificationManager {
    }
}

namespace NAPS2.Worker
{
    public interface IWorkerServiceFactory {
    }

    public class WorkerServiceFactory : IWorkerServiceFactory {
    }

    public static class WorkerManager {
        public static void Init() {
        }
    }
}
