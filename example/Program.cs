// Drives ScanBdg as a calling program does: Example [twain|wia] [scanner ID]
using System;
using System.Threading;
using ScanBridge;

class Program {
    static void Main(string[] AArgs) {
        ScanBdg scan = new ScanBdg();
        Console.WriteLine(scan.ShowInfo());
        scan.Init();
        if (AArgs.Length > 0 && AArgs[0] == "wia") {
            scan.SetWIADriver();
        }
        int count = scan.GetDeviceCount();
        for (int i = 0; i < count; i++) {
            Console.WriteLine(scan.GetDeviceNameAndDevIDByIndex(i));
        }
        string first = scan.GetDeviceNameAndDevIDByIndex(0);
        // With no ID argument, takes what follows the first ';' of device 0's "name;ID" text;
        // without a ';', IndexOf gives -1 and the whole text is kept.
        string id = AArgs.Length > 1 ? AArgs[1] : first.Substring(first.IndexOf(';') + 1);
        Console.WriteLine("ScanPages: " + scan.ScanPages(id));
        // The page file names are read only once DoneScan turns true, polled every 100 ms.
        while (!scan.DoneScan()) {
            Thread.Sleep(100);
        }
        Console.WriteLine(scan.GetScannedImageFileNames());
    }
}
