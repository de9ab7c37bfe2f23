// Stand-in for WMI: a class path such as "Win32_NetworkAdapterConfiguration" or
// "root\cimv2:Win32_BIOS" whose instances come from wmi.txt (see WmiFile).
namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return WmiFile.Query(path.Substring(path.LastIndexOf(':') + 1));
        }

        public void Dispose()
        {
        }
    }
}
