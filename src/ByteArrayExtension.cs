/*
 * Decodes byte arrays to strings with either Encoding.Default or UTF-8; null or empty arrays and
 * any decoding exception give an empty string rather than null or a throw.
 */
using System.Text;

namespace DriverDownloader
{
    public static class ByteArrayExtension
    {
        public static string StringFromAnsiEx(this byte[] source)
        {
            try
            {
                return !source.IsNullOrEmpty() ? Encoding.Default.GetString(source) : string.Empty;
            }
            catch { }
            return string.Empty;
        }

        public static string StringFromUTF8Ex(this byte[] source)
        {
            try
            {
                return !source.IsNullOrEmpty() ? Encoding.UTF8.GetString(source) : string.Empty;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Both public methods call this first, so null input never reaches GetString.
        /// </summary>
        static bool IsNullOrEmpty(this byte[] source) => (source == null || source.Length <= 0);

    }
}
