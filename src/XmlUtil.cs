/*
 * Loads XML into an XmlDocument from a string or from a path or URL, and reports failure through a
 * bool and a short message instead of exceptions. The string parser retries once after escaping
 * stray ampersands. The loader tries up to three times and pauses between tries.
 */
using System;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace DriverDownloader
{
    /// <summary>
    /// This class will parse xml from file or string.
    /// </summary>
    public static class XmlUtil
    {
        /// <summary>
        /// Parse xml from a string.
        /// </summary>
        public static bool TryParseXmlFromString(string xmlContent, out XmlDocument output, out string errMsg)
        {
            // output is never null, even on failure, so callers must check the returned bool
            // rather than the document.
            output = new XmlDocument();
            errMsg = "";

            if (xmlContent.IsNullOrEmptyEx())
            {
                errMsg = "xml is empty";
                return false;
            }

            try
            {
                output.LoadXml(xmlContent);
                return true;
            }
            catch
            {
                // A first failure of any kind triggers one repair attempt: a & b becomes a &amp;
                // b, while &lt; is left as is.
                try
                {
                    // Only a bare '&' is escaped; entity and character references stay.
                    xmlContent = Regex.Replace(xmlContent, "&(?!(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                    output.LoadXml(xmlContent);
                    return true;
                }
                catch (XmlException)
                {
                    errMsg = "illeage xml";
                }
                catch
                {
                    errMsg = "failed to load xml";
                }
            }

            return false;
        }

        /// <summary>
        /// Parse xml from a url.
        /// </summary>
        public static bool TryParseXmlFromUrl(string xmlPath, out XmlDocument output, out string errMsg)
        {
            output = null;
            errMsg = "";

            if (xmlPath.IsNullOrEmptyEx())
            {
                errMsg = "the url of xml is empty";
                return false;
            }

            // Each attempt uses a fresh document, and the loop sleeps 200 ms after every failure,
            // including the last, so a total failure blocks the caller for about 600 ms plus load
            // time. errMsg keeps only the last attempt's reason.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    output = new XmlDocument();
                    // Load accepts a local file path or a URL.
                    output.Load(xmlPath);
                    return true;
                }
                catch (XmlException)
                {
                    errMsg = "illeage xml";
                }
                catch (SecurityException)
                {
                    errMsg = "insufficient access to xml file";
                }
                catch (UnauthorizedAccessException)
                {
                    errMsg = "access to xml file is denied";
                }
                catch (System.IO.IOException)
                {
                    errMsg = "xml file opening exception";
                }
                catch
                {
                    errMsg = "failed to load and parse the xml file";
                }

                Thread.Sleep(200);
            }

            return false;
        }
    }
}
