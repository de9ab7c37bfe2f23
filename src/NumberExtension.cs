/*
 * Turns doubles into text cut, not rounded, to a number of fractional digits, without trailing
 * zeros.
 */
using System;

namespace DriverDownloader
{
    public static class NumberExtension
    {
        public static string ToStringEx(this double source)
        {
            // Zero digits keep only the integer part, e.g. 3.9 gives "3".
            return source.ToStringEx(0);
        }
        public static string ToStringEx(this double source, int digits, char split)
        {
            string[] v = source.ToString().Split(new char[] { split }, StringSplitOptions.RemoveEmptyEntries) ;
            if(v.Length == 1)
            {
                return v[0];
            }
            if(digits <= 0)
            {
                return v[0];
            }
            // Trailing zeros go, e.g. "50" becomes "5"; if nothing is left, only the integer part
            // is returned.
            string right = v[1].SubstringEx(0, digits).TrimEnd(new char[] { '0' });
            if(right.IsNullOrEmptyEx())
            {
                return v[0];
            }
            return string.Format("{0}{1}{2}", v[0], split, right);
        }
        public static string ToStringEx(this double source, int digits)
        {
            char split = source.ToString().IndexOf('.') != -1 ? '.' : ',';
            return source.ToStringEx(digits, split);
        }
    }
}
