using System;

namespace DatabaseRecoverySuite
{
    /// <summary>A printer registered in Windows (queue or local printer object).</summary>
    public class InstalledPrinter
    {
        public string Name;
        public string PortName;
        public string DriverName;
        public bool IsDefault;
        public bool WorkOffline;
        public int Status;
        public string StatusText;
        public int JobCount;

        /// <summary>
        /// A null port counts as non-USB. The match is a case-insensitive prefix, so "USB001" and
        /// "usb002" both count as USB.
        /// </summary>
        public bool IsUsb => (PortName ?? "").StartsWith("USB", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A printer device detected on the USB bus.</summary>
    public class UsbPrinterDevice
    {
        public string FriendlyName;
        public string PortName;
        public bool HasQueue;
    }
}
