namespace sollaVel.Utils
{
    /// <summary>
    /// One signing cluster of appsettings.json "Clusters"; the names are the JSON keys.
    /// </summary>
    public class ClusterConfig
    {
        public string name { get; set; }
        public string url { get; set; }
    }
}
