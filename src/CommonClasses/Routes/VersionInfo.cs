namespace CommonClasses.Routes
{
    /// <summary>
    /// One available update of the application.
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
    }
}
