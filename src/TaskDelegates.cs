using System.Windows;

namespace DriverDownloader
{
    /// <summary>
    /// Called by TaskDownload on its worker thread once the task has ended.
    /// </summary>
    public delegate void DownloadCompletedDelegate(bool downloadSucceeded, Window download);

    /// <summary>
    /// Receives the size of each chunk HttpUtil.Download writes.
    /// </summary>
    public delegate void ProcessDelegate(long readLength);

    /// <summary>
    /// True asks HttpUtil.Download to cancel.
    /// </summary>
    public delegate bool StopDownloadDelegate();
}
