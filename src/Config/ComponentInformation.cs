namespace DriverDownloader.Config
{
    /// <summary>
    /// One component entry of Components.xml: its group, its id and its package name.
    /// </summary>
    public class ComponentInformation
    {
        public int gGroupID { get; private set; } = 0;
        public int gComponentID { get; private set; } = 0;
        public string gPackageName { get; private set; } = "";

        public ComponentInformation(int groupID, int componentID, string packageName)
        {
            gGroupID = groupID;
            gComponentID = componentID;
            gPackageName = packageName;
        }
    }
}
