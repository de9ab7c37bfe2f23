namespace DriverDownloader.Config
{
    /// <summary>
    /// One driver package: what the reptiles read from the service and the hardware-ID file, and
    /// gFilename, the exe that TaskDownload unpacks from it.
    /// </summary>
    public class DriverInformation
    {
        public int gGroupID { get; set; } = 0;
        public int gComponentID { get; set; } = 0;
        public string gAppName { get; set; } = "";
        public string gHwid { get; set; } = "";
        public string gPackageType { get; set; } = "";
        public int gSize { get; set; } = 0;
        public string gUrl { get; set; } = "";
        public string gUrlBackup { get; set; } = "";
        public string gSha256 { get; set; } = "";
        public string gFilename { get; set; } = "";
        public bool gCheckDigtitalSignature { get; set; } = false;

        public bool gSupportBackup { get => gUrlBackup.IsUrlEx(); }

        /// <summary>
        /// DriverReptile stores the reserve file list's hash in gSha256 when it sets gUrlBackup.
        /// </summary>
        public string gSha256Backup { get => gSha256; }
    }
}
