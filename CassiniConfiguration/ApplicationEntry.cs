using System;
using System.IO;

namespace CassiniConfiguration
{
    /// <summary>
    /// One web application registered in the metabase.
    /// </summary>
    public class ApplicationEntry
    {
        /// <summary>
        /// Used by XmlSerializer when the metabase file is read.
        /// </summary>
        public ApplicationEntry()
        {
            FrameworkVersion = Environment.Version.ToString(2);
        }

        public ApplicationEntry(Guid id, string name, string description, int port, string physicalPath, string defaultDocument, bool keepRunning) : this()
        {
            ApplicationID = id;
            Name = name;
            Description = description;
            Port = port;
            PhysicalPath = physicalPath;
            DefaultDocument = defaultDocument;
            KeepRunning = keepRunning;
        }

        public Guid ApplicationID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Port { get; set; }
        public string PhysicalPath { get; set; }
        public string DefaultDocument { get; set; }
        public bool KeepRunning { get; set; }
        /// <summary>
        /// Major.minor version of the CLR the application is meant for, for example "4.0".
        /// </summary>
        public string FrameworkVersion { get; set; }

        /// <summary>
        /// True when something listens on the application's port.
        /// </summary>
        public bool IsRunning()
        {
            return !Metabase.IsPortFree(Port);
        }

        /// <summary>
        /// The name, or the name of the physical folder when the name is empty.
        /// </summary>
        public string GetFriendlyName()
        {
            if (Name != null && Name.Length > 0)
                return Name;
            return new DirectoryInfo(PhysicalPath).Name;
        }

        public string GetUrl(string scheme, string host)
        {
            return string.Format("{0}://{1}:{2}/", scheme, host, Port);
        }

        public string GetLocalhostUrl()
        {
            return GetUrl("http", "localhost");
        }
    }
}
