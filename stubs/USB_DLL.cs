/*
 * Stand-in for the USB_DLL device driver (a COM class on Windows). No USB supply is attached
 * here, so it never finds the device and has nothing to read.
 */
namespace USB_DLL
{
    public class usbDll
    {
        public bool FindTheHid() { return false; }

        public void WriteReport(ref string report) { }

        public string ReadReport() { return ""; }
    }
}
