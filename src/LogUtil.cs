/*
 * Collects timestamped log lines in an in-memory buffer shared by Info and Error and writes them
 * to a log file only when Flush is called. Flush holds the buffer lock for the whole write, so
 * Append calls wait meanwhile, and it clears the buffer only after a successful write. Once the
 * file and the buffer together reach the size limit, the log is copied to a backup and overwritten
 * instead of appended.
 */
using System;
using System.Text;

namespace DriverDownloader
{
    public static class LogUtil
    {
        private static LogCache cache = new LogCache();

        public static void Info(string content)
        {
            Append("Info", content);
        }

        public static void Error(string content)
        {
            Append("Error", content);
        }

        private static void Append(string tag, string content)
        {
            cache.Append(tag, content);
        }

        public static bool Flush(out string errMsg)
        {
            return cache.Flush(out errMsg);
        }

        private class LogCache
        {
            private const int MAX_CACHE_LENGTH = 50 * 1024 * 1024; // 50M

            private readonly object sbLocker = new object();
            private StringBuilder sb = new StringBuilder();
            /// <summary>
            /// Both paths are fixed when LogCache is built in LogUtil's static initializer, so
            /// AppConfig values changed later are not picked up.
            /// </summary>
            private readonly string logPath = AppConfig.sgBaseDirPath + "\\log\\" + AppConfig.sgExeName + ".log";
            private readonly string logBakPath = AppConfig.sgBaseDirPath + "\\log\\" + AppConfig.sgExeName + "_bak.log";

            public void Append(string logType, string content)
            {
                content = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + logType + "] "
                    + content + Environment.NewLine;
                lock(sbLocker)
                {
                    sb.Append(content);
                }
            }

            public bool Flush(out string errMsg)
            {
                errMsg = "";
                lock(sbLocker)
                {
                    if(sb.Length == 0)
                    {
                        return true;
                    }

                    if(!IOUtil.CreatFile(logPath, out errMsg, false, true)) // 日志文件也做访问保护
                    {
                        return false;
                    }

                    if(!IOUtil.GetFileInfo(logPath, out System.IO.FileInfo fileInfo, out errMsg))
                    {
                        return false;
                    }

                    // Adds the file's bytes to the buffer's character count. With the 52,428,800
                    // limit, a 52,000,000-byte log plus 500,000 buffered characters gives
                    // 52,500,000 and turns on backup and overwrite.
                    bool overwrite = fileInfo.Length + sb.Length >= MAX_CACHE_LENGTH; // append参数设置规则
                    if(overwrite)
                    {
                        // If the backup fails, overwrite becomes false and the log keeps growing by
                        // appending.
                        overwrite = IOUtil.CopyTo(logPath, logBakPath, out _); // 备份失败时继续追加
                    }

                    // On a failed write the buffer is kept, so the same lines are tried again at
                    // the next Flush.
                    if(IOUtil.WriteContent(logPath, sb.ToString(), out errMsg, !overwrite))
                    {
                        sb.Clear();
                        return true;
                    }
                }
                
                return false;
            }
        }
    }
}
