/*
 * Tests ScanBdg against the folder-backed driver stub: each test gets a fresh root holding twain
 * scanners A and B and wia scanner C, with STUB_SCANNERS and the page folder pointed there before
 * Init. The Scan helper lists devices before ScanPages, polls DoneScan, then loads every page file
 * named in the ';'-separated result. Sheets are 96 pixels at 96 dpi, so a page's width in pixels
 * equals the scan dpi.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using NAPS2.Util;
using ScanBridge;
using Xunit;

// One class: STUB_SCANNERS and the temp folder are process-wide.
public class ScanBdgTests {
    /// <summary>
    /// Does not run the action; instead it keeps the first public field of the object the action is
    /// bound to, which the missing-folder test expects to hold the message.
    /// </summary>
    class KeepMessage : Invoker {
        public string mMessage;

        public override void SafeInvoke(Action AAction) {
            mMessage = (string)AAction.Target.GetType().GetFields()[0].GetValue(AAction.Target);
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random folder.
    /// </summary>
    string mRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    ScanBdg mScan = new ScanBdg();

    // Sheets are 96 pixels square at 96 dpi: the left half coloured, the right half white.
    public ScanBdgTests() {
        Sheet("twain/B/1.png", Color.Blue);
        Sheet("twain/A/2.png", Color.FromArgb(30, 150, 230));
        Sheet("twain/A/1.png", Color.FromArgb(200, 40, 20));
        Sheet("wia/C/1.png", Color.Green);
        Environment.SetEnvironmentVariable("STUB_SCANNERS", mRoot);
        mScan.SetTempDirectory(Path.Combine(mRoot, "pages"));
        mScan.Init();
    }

    void Sheet(string AName, Color AColor) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mRoot, AName)));
        using (Bitmap sheet = new Bitmap(96, 96))
        using (Graphics graphics = Graphics.FromImage(sheet)) {
            graphics.Clear(Color.White);
            graphics.FillRectangle(new SolidBrush(AColor), 0, 0, 48, 96);
            sheet.Save(Path.Combine(mRoot, AName));
        }
    }

    Bitmap[] Scan(string AName) {
        mScan.GetDeviceCount();
        // The ID is upper-cased, so the test expects ScanPages to match IDs without regard to
        // case.
        Assert.True(mScan.ScanPages(Path.Combine(mRoot, "twain", AName).ToUpperInvariant()));
        while (!mScan.DoneScan()) {
            Thread.Sleep(10);
        }
        // RemoveEmptyEntries drops the empty piece after the trailing ';'.
        return mScan.GetScannedImageFileNames().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => new Bitmap(f)).ToArray();
    }

    [Fact]
    public void ShowInfoAnswers() {
        Assert.Equal("IScanLib is fine", mScan.ShowInfo());
    }

    [Fact]
    public void InitDeletesEarlierPageFiles() {
        string earlier = Path.Combine(mRoot, "pages", "earlier.png");
        File.WriteAllText(earlier, "");
        mScan.Init();
        Assert.False(File.Exists(earlier));
    }

    [Fact]
    public void ListsTheChosenDriversScannersInNameOrder() {
        Assert.Equal(2, mScan.GetDeviceCount());
        // A sorts ahead of B, and the part after the name is the scanner folder's full path.
        Assert.Equal("A;" + Path.Combine(mRoot, "twain", "A"), mScan.GetDeviceNameAndDevIDByIndex(0));
        Assert.Equal("Не найдено", mScan.GetDeviceNameAndDevIDByIndex(2));
        mScan.SetWIADriver();
        Assert.Equal(1, mScan.GetDeviceCount());
        Assert.Equal("C;" + Path.Combine(mRoot, "wia", "C"), mScan.GetDeviceNameAndDevIDByIndex(0));
    }

    [Fact]
    public void MissingDriverFolderGivesZeroAndItsMessage() {
        KeepMessage invoker = new KeepMessage();
        Invoker.Current = invoker;
        Environment.SetEnvironmentVariable("STUB_SCANNERS", Path.Combine(mRoot, "none"));
        // GetDeviceCount is expected to give 0 rather than throw, and to pass the driver's message
        // to Invoker.Current.
        Assert.Equal(0, mScan.GetDeviceCount());
        Assert.Equal("The twain driver is not available", invoker.mMessage);
    }

    [Fact]
    public void ScanGivesEachSheetAsAPageFile() {
        Bitmap[] pages = Scan("A");
        Assert.True(mScan.HasScannedImage());
        Assert.EndsWith(";", mScan.GetScannedImageFileNames());
        // At the default 200 dpi, x=50 lies in the coloured left 100 pixels; 1.png sorts before
        // 2.png, so red comes before blue.
        Assert.Equal(new[] { Color.FromArgb(200, 40, 20), Color.FromArgb(30, 150, 230) }, pages.Select(p => p.GetPixel(50, 50)));
        Assert.Equal(200, pages[0].Width);
    }

    [Fact]
    public void PagesFollowBitDepthAndDuplex() {
        mScan.SetGray();
        // (200, 40, 20) gives .299×200 + .587×40 + .114×20 = 85.56, truncated to 85.
        Assert.Equal(Color.FromArgb(85, 85, 85), Scan("A")[0].GetPixel(50, 50));
        mScan.SetMonochrome();
        mScan.SetDuplex(true);
        Bitmap[] pages = Scan("A");
        // Both sheets fall below 127.5 (85.56 and 123.24) and turn black, but duplex turns the
        // second page 180 degrees, which moves its black half to the right, so x=150 is black
        // there.
        Assert.Equal(new[] { Color.Black.ToArgb(), Color.White.ToArgb() }, pages.Select(p => p.GetPixel(50, 50).ToArgb()));
        Assert.Equal(Color.White.ToArgb(), pages[0].GetPixel(150, 50).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), pages[1].GetPixel(150, 50).ToArgb());
    }

    [Theory]
    [InlineData(75, 50), InlineData(100, 100), InlineData(120, 150), InlineData(200, 200), InlineData(300, 300)]
    [InlineData(400, 400), InlineData(600, 600), InlineData(800, 800), InlineData(2400, 1200)]
    public void SetDPIRoundsUpToASupportedStep(int AValue, int ADpi) {
        mScan.SetDPI(AValue);
        // Width is 96 × dpi / 96; for example, 120 gives 150.
        Assert.Equal(ADpi, Scan("B")[0].Width);
    }

    [Fact]
    public void ScanPagesRefusesWithoutListingOrWithUnknownID() {
        string id = Path.Combine(mRoot, "twain", "B");
        // Refused because this instance has not listed devices yet.
        Assert.False(mScan.ScanPages(id));
        mScan.GetDeviceCount();
        Assert.False(mScan.ScanPages(id + "X"));
        Assert.False(mScan.ScanPages(""));
        Assert.False(mScan.ScanPages(null));
    }
}
