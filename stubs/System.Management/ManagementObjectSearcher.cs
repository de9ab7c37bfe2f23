// Stand-in for WMI: runs "Select ... From Class" against wmi.txt (see WmiFile).
namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Unlike WMI, only the class after From counts here; the selected properties and any
            // Where clause are ignored.
            string[] words = queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => w.Equals("From", StringComparison.OrdinalIgnoreCase));
            if (from < 0 || from + 1 >= words.Length)
            {
                throw new ArgumentException("invalid query: " + queryString);
            }
            return WmiFile.Query(words[from + 1]);
        }

        public void Dispose()
        {
        }
    }
}
