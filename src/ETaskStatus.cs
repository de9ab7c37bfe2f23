namespace DriverDownloader
{
    /// <summary>
    /// The state of a download task and of its view.
    /// </summary>
    public enum ETaskStatus
    {
        Idle,
        Initializing,
        Running,
        Stoping
    }
}
