namespace DriverDownloader.bean
{
    /// <summary>
    /// The agreement values App.CheckRegistryKey reads from HKCU\Software\Galvorio\DriverTools\sign.
    /// </summary>
    public static class RegistryKeys
    {
        public static string AppVersion { get; set; } = "";
        public static string Time { get; set; } = "";
        public static string AgreeVersion { get; set; } = "";
        public static int UserAgree { get; set; } = 0;
    }
}
