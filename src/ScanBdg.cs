/*
 * Wraps NAPS2 scanning in a small API of strings, ints and bools. Init builds a Ninject kernel and
 * resolves the scan services. GetDeviceCount and ScanPages both rely on that kernel and those
 * services, so Init must run first. GetDeviceCount caches the device list in mDevices, which
 * GetDeviceNameAndDevIDByIndex and ScanPages then read. The setters all change one shared
 * mScanProfile, which the next device query or scan uses. ScanPages starts an asynchronous scan
 * whose callback collects file paths; callers poll DoneScan, then read GetScannedImageFileNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using NAPS2.Scan;
using NAPS2.Scan.Images;
using NAPS2.Scan.Exceptions;
using NAPS2.Worker;
using NAPS2.DI.Modules;
using NAPS2.WinForms;
using NAPS2.Util;

using Ninject;


namespace ScanBridge
{
    [Serializable]
    public class ScanBdg {

        IScanDriverFactory driverFactory;
        IWorkerServiceFactory workerServiceFactory;
        IScanPerformer scanperf;
        NotificationManager notify;
        StandardKernel mkernel;
        /// <summary>
        /// The one profile that every setter writes and every driver lookup and scan reads, so
        /// settings carry over between scans.
        /// </summary>
        ScanProfile mScanProfile;
        List<ScanDevice> mDevices;
        /// <summary>
        /// Filled by the scan callback and cleared at the start of each ScanPages call.
        /// </summary>
        List<String> mImageFiles = new List<String>();
        /// <summary>
        /// Stays null until a scan is started; DoneScan reports true in that state.
        /// </summary>
        Task mCurrentScanTask;

        /// <summary>
        /// Starts with the TWAIN driver, its legacy implementation and no proxy driver.
        /// </summary>
        public ScanBdg() {
            mCurrentScanTask = null;
            mDevices = null;
            mScanProfile = new ScanProfile();
            mScanProfile.DriverName = "twain";
            mScanProfile.TwainImpl = NAPS2.Scan.TwainImpl.Legacy;
            mScanProfile.ProxyDriverName = null;
            System.Console.WriteLine("ScanBdg created");
        }

        public String ShowInfo() {
            System.Console.WriteLine("IScanLib loaded OK");
            return "IScanLib is fine";
        }

        public void Init() {
            
            mkernel = new StandardKernel(new CommonModule(), new WinFormsModule());

            driverFactory = mkernel.Get<IScanDriverFactory>();
            workerServiceFactory = mkernel.Get<IWorkerServiceFactory>();
            scanperf = mkernel.Get<IScanPerformer>();
            notify = mkernel.Get<NotificationManager>();

            // Clears NAPS2's temporary files before worker setup and before any scan creates new
            // ones.
            NAPS2.Paths.ClearTemp();
            
            WorkerManager.Init();

            var cultureInitializer = mkernel.Get<CultureInitializer>();
            // Applies the culture to the calling thread only.
            cultureInitializer.InitCulture(System.Threading.Thread.CurrentThread);

            System.Console.WriteLine("ScanBdg inited");
        }


        public int GetDeviceCount() {
            try {
                    // Resolves the driver by the profile's name, so SetWIADriver or SetTwainDriver
                    // must be called before this. If Init was not called, the failure lands in the
                    // outer catch.
                    IScanDriver driver = mkernel.Get<IScanDriver>(mScanProfile.DriverName);
                    try {
                        driver.DialogParent = null;
                        driver.ScanProfile = mScanProfile;
                        // Replaces the cached list; a null result leaves mDevices null, which
                        // makes later index lookups and ScanPages fail.
                        mDevices = driver.GetDeviceList();
                        if (mDevices != null) {
                            return mDevices.Count;
                        }
                    } catch (ScanDriverException ex ) {
                        DisplayError(ex.Message);
                    }
            }
            catch (Exception ex) {
                // The error is shown only when there is an inner exception; any other failure is
                // swallowed and the method returns 0.
                if( ex.InnerException != null )
                  DisplayError(ex.InnerException.Message+"; "+ex.Message);
            }
            // A result of 0 can mean either no devices or a failure.
            return 0;
        }


        private void DisplayError(string errorMessage) {

            // Shows the modal error box through NAPS2's Invoker rather than directly from the
            // calling thread.
            Invoker.Current.SafeInvoke(() => MessageBox.Show(errorMessage, "Ошибка сканирования", MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        public String GetDeviceNameAndDevIDByIndex(int AIndex) {

            if( mDevices != null )
                if (AIndex >= 0 && AIndex < mDevices.Count) {
                    // Joins name and ID with a semicolon, so a device named "Scanner A" with ID
                    // "X1" gives "Scanner A;X1".
                    return mDevices[AIndex].Name + ";" + mDevices[AIndex].ID;
                }
            // Returned both when no list has been fetched and when the index is out of range.
            return "Не найдено";
        }

        public bool ScanPages(String AScannerID) {
            
            mImageFiles.Clear();

            if (mDevices != null) {
                
                if (AScannerID != null) {
                    if (AScannerID.Length > 0) {
                        
                        // Matches IDs ignoring case, so "abc" finds a device whose ID is "ABC".
                        ScanDevice device = mDevices.Find(delegate(ScanDevice x) { return x.ID.Equals(AScannerID, StringComparison.OrdinalIgnoreCase); });
                        
                        if (device != null) {
                            ScanParams scanParams = new ScanParams();
                            scanParams.NoUI = true;
                            scanParams.NoThumbnails = true;

                            mScanProfile.Device = device;
                            // PerformScan returns a task without waiting, so true means only that
                            // the scan started. A default CancellationToken can never be
                            // cancelled.
                            mCurrentScanTask = scanperf.PerformScan(
                                mScanProfile,
                                scanParams, 
                                null,
                                notify,
                                ReceiveScannedImage(),
                                new System.Threading.CancellationToken());
                            
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Each call returns a new delegate, but every one of them appends to the same mImageFiles
        /// list.
        /// </summary>
        public Action<ScannedImage> ReceiveScannedImage() {

            return delegate(ScannedImage im) {
                // Stores the recovery file path, not the image itself.
                mImageFiles.Add(im.RecoveryFilePath);
            };
        }


        public void SetTempDirectory( string ADirectory ) {
                NAPS2.Paths.SetTempDirectory(ADirectory);
        }


        public void ShowScanUI(bool AShow) {
            mScanProfile.UseNativeUI = AShow;
        }


        public void SetMonochrome() {
            mScanProfile.BitDepth = ScanBitDepth.BlackWhite;
        }

        public void SetGray() {
            mScanProfile.BitDepth = ScanBitDepth.Grayscale;
        }

        public void SetRGB() {
            mScanProfile.BitDepth = ScanBitDepth.C24Bit;
        }


        /// <summary>
        /// Rounds up to the next supported step, e.g. 120 gives Dpi150 and 75 gives Dpi50; values
        /// above 800 give Dpi1200.
        /// </summary>
        public void SetDPI( int AValue ) {
            ScanDpi dpi = ScanDpi.Dpi50;

            if (AValue <= 75) {
                dpi = ScanDpi.Dpi50;
            }
            else if (AValue <= 100) {
                dpi = ScanDpi.Dpi100;
            }
            else if (AValue <= 150) {
                dpi = ScanDpi.Dpi150;
            }
            else if (AValue <= 200) {
                dpi = ScanDpi.Dpi200;
            }
            else if (AValue <= 300) {
                dpi = ScanDpi.Dpi300;
            }
            else if (AValue <= 400) {
                dpi = ScanDpi.Dpi400;
            }
            else if (AValue <= 600) {
                dpi = ScanDpi.Dpi600;
            }
            else if (AValue <= 800) {
                dpi = ScanDpi.Dpi800;
            }
            else {
                dpi = ScanDpi.Dpi1200;
            }

            mScanProfile.Resolution = dpi;
        }


        public void SetDuplex(bool AValue) {
            // Sets only FlipDuplexedPages; no other profile setting changes here.
            mScanProfile.FlipDuplexedPages = AValue;
        }


        public bool HasScannedImage() {
            return mImageFiles.Count > 0;
        }


        public bool DoneScan() {
            if (mCurrentScanTask != null) {
                // IsCompleted is already true for faulted and cancelled tasks, so this reports any
                // finished scan and cannot tell success from failure.
                if (mCurrentScanTask.IsFaulted || mCurrentScanTask.IsCompleted || mCurrentScanTask.IsCanceled) {
                    return true;
                }
                return false;
            }

            return true;
        }

        public String GetScannedImageFileNames() {
            String s = "";
            // Puts a semicolon after every path, so two files give "a;b;" and an empty list gives
            // an empty string.
            foreach (String ss in mImageFiles) {
                s += ss + ";";
            }
            return s;
        }


        public void SetWIADriver() {
            mScanProfile.DriverName = "wia";
        }

        public void SetTwainDriver() {
            mScanProfile.DriverName = "twain";
        }
    }
}
