/*
 * Extension methods on string for blank checks, clamped substrings, URL and path handling, UTF-8
 * bytes and integer parsing. They give back an empty string, false or a default value rather than
 * throwing for blank or out-of-range input.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DriverDownloader
{
    public static class StringExtension
    {
        [DllImport("shlwapi", EntryPoint = "PathCanonicalize", CharSet = CharSet.Unicode)]
        private static extern bool PathCanonicalize(StringBuilder lpszDst, string lpszSrc);

        /// <summary>
        /// 判断字符串为 null、空白符序列或""
        /// </summary>
        public static bool IsNullOrEmptyEx(this string source)
        {
            return source == null || source.Trim() == "";
        }

        public static string SubstringEx(this string source, int startIndex)
        {
            // A whitespace-only source returns an empty string rather than its own spaces.
            if(source.IsNullOrEmptyEx())
            {
                return "";
            }

            if(startIndex < 0)
            {
                startIndex = 0;
            }
            else if(startIndex >= source.Length)
            {
                return "";
            }

            return source.Substring(startIndex);
        }

        public static string SubstringEx(this string source, int startIndex, int length)
        {
            if(source.IsNullOrEmptyEx())
            {
                return "";
            }

            if(startIndex < 0)
            {
                startIndex = 0;
            }
            // Out-of-range values are clamped: abcdef with start 4 and length 10 gives length 2
            // and ef, while a start past the end makes length negative and returns an empty
            // string.
            if(length > source.Length - startIndex)
            {
                length = source.Length - startIndex;
            }

            if(length <= 0)
            {
                return "";
            }

            return source.Substring(startIndex, length);
        }

        /// <summary>
        /// 判断给定的字符串是否符合 URL 格式
        /// </summary>
        public static bool IsUrlEx(this string source)
        {
            if(source.IsNullOrEmptyEx())
            {
                return false;
            }

            if(source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 把给定的字符串的架构转换为 https
        /// </summary>
        public static string ReplaceToHttpsEx(this string source)
        {
            if(source.IsNullOrEmptyEx())
            {
                return "https://";
            }

            int idx = source.IndexOf("://");
            if(idx < 0)
            {
                return "https://" + source;
            }
            
            return "https" + source.Substring(idx);
        }

        /// <summary>
        /// 获取 HTTPS 请求的 actionName
        /// </summary>
        public static string RequestActionEx(this string source)
        {
            if(source.IsNullOrEmptyEx())
            {
                return "";
            }

            int idx = source.IndexOf("://");
            if(idx < 0)
            {
                return "";
            }

            // 不包含前面的 %HostAddress%
            source = source.SubstringEx(idx + 3);
            idx = source.IndexOf("/");
            if(idx < 0)
            {
                return "";
            }

            // 分割字符串，不保留符号 /
            return source.SubstringEx(idx + 1);
        }

        /// <summary>
        /// 拼接字符串
        /// </summary>
        public static string CombineEx(this string source, string action)
        {
            if(source.IsNullOrEmptyEx() || action.IsNullOrEmptyEx())
            {
                return "";
            }

            // Slashes are trimmed on both sides of the join, so a/ and /b give a/b with one
            // separator.
            source = source.TrimEnd(new char[] { '/' });
            action = action.TrimStart(new char[] { '/' });
            return source + "/" + action;
        }

        /// <summary>
        /// 格式化路径
        /// </summary>
        public static string FormatPathEx(this string source)
        {
            if(source.IsNullOrEmptyEx())
            {
                return "";
            }

            try
            {
                // PathCanonicalize from shlwapi resolves . and .. segments into a buffer of 260
                // characters, so C:\a\..\b becomes C:\b; a false return or any exception gives an
                // empty string.
                StringBuilder buffer = new StringBuilder(260);
                if(PathCanonicalize(buffer, source))
                {
                    // 去除结尾的斜杆
                    return buffer.ToString().TrimEnd(new char[] { '\\' });
                }
            }
            catch
            {

            }
            
            return "";
        }

        public static byte[] BytesFromUTF8Ex(this string source)
        {
            // A whitespace-only string yields an empty array, not the bytes of its spaces.
            if(!source.IsNullOrEmptyEx())
            {
                return System.Text.Encoding.UTF8.GetBytes(source);
            }

            return new byte[0];
        }

        public static int ToIntEx(this string source)
        {
            return source.ToIntEx(0);
        }

        public static int ToIntEx(this string source, int defaultValue)
        {
            // Any int.Parse failure, whether for null, 12a or a value beyond int range, falls back
            // to defaultValue, which is 0 for the one-argument overload.
            try
            {
                defaultValue = int.Parse(source);
            }
            catch
            {

            }

            return defaultValue;
        }
    }
}
