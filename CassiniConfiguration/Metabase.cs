using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;

namespace CassiniConfiguration
{
    /// <summary>
    /// The registered web applications, kept in one XML file that every process on the machine
    /// reads and writes.
    /// </summary>
    public class Metabase
    {
        /// <summary>
        /// The ID under which the Explorer registers itself.
        /// </summary>
        public static readonly Guid cassiniConfirationAppID = new Guid("5C1D0A3E-7B2F-4E8A-9C61-2F4B8D7E0A15");

        public delegate void MetabaseUpdatedHandler(Metabase metabase);

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Metabase));
        private static FileSystemWatcher watcher;
        private static Timer reloadTimer;
        private static MetabaseUpdatedHandler updated;

        public Metabase()
        {
            Applications = new ApplicationEntry[0];
        }

        public ApplicationEntry[] Applications { get; set; }

        public static string ConfigFileLocation
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnoRel", "Cassini", "Metabase.xml"); }
        }

        /// <summary>
        /// Reads the metabase file; no file means no applications. A file that another process is
        /// writing at that moment is read again.
        /// </summary>
        public static Metabase Load()
        {
            for (int attempt = 1; ; attempt++)
            {
                if (!File.Exists(ConfigFileLocation))
                    return new Metabase();
                try
                {
                    using (FileStream stream = new FileStream(ConfigFileLocation, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return (Metabase) serializer.Deserialize(stream);
                }
                catch (Exception) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFileLocation));
            using (FileStream stream = new FileStream(ConfigFileLocation, FileMode.Create, FileAccess.Write, FileShare.None))
                serializer.Serialize(stream, this);
        }

        public ApplicationEntry FindApplication(Guid id)
        {
            foreach (ApplicationEntry app in Applications)
            {
                if (app.ApplicationID == id)
                    return app;
            }
            return null;
        }

        /// <summary>
        /// Stores the entry and saves the file. An entry with port 0 gets a free port first.
        /// </summary>
        public void RegisterApplication(ApplicationEntry entry, bool replace)
        {
            ApplicationEntry existing = FindApplication(entry.ApplicationID);
            if (existing != null && !replace)
                throw new ApplicationException(string.Format("Application {0} is already registered.", entry.ApplicationID.ToString().ToUpper()));
            if (entry.Port == 0)
                entry.Port = FindFreeTcpPort();
            List<ApplicationEntry> list = new List<ApplicationEntry>(Applications);
            int index = list.IndexOf(existing);
            if (index < 0)
                list.Add(entry);
            else
                list[index] = entry;
            Applications = list.ToArray();
            Save();
        }

        /// <summary>
        /// Removes the application from the metabase file and returns its entry.
        /// </summary>
        public static ApplicationEntry UnregisterApplication(Guid id)
        {
            Metabase metabase = Load();
            ApplicationEntry entry = metabase.FindApplication(id);
            if (entry == null)
                throw new ApplicationException(string.Format("Application {0} is not registered.", id.ToString().ToUpper()));
            List<ApplicationEntry> list = new List<ApplicationEntry>(metabase.Applications);
            list.Remove(entry);
            metabase.Applications = list.ToArray();
            metabase.Save();
            return entry;
        }

        /// <summary>
        /// True when no registered application holds the port and nothing listens on it.
        /// </summary>
        public bool CanUsePort(int port)
        {
            foreach (ApplicationEntry app in Applications)
            {
                if (app.Port == port)
                    return false;
            }
            return IsPortFree(port);
        }

        /// <summary>
        /// A port the system hands out as free that no registered application holds.
        /// </summary>
        public int FindFreeTcpPort()
        {
            while (true)
            {
                TcpListener listener = new TcpListener(IPAddress.Any, 0);
                listener.Start();
                int port = ((IPEndPoint) listener.LocalEndpoint).Port;
                listener.Stop();
                if (CanUsePort(port))
                    return port;
            }
        }

        /// <summary>
        /// True when nothing on this machine listens on the TCP port.
        /// </summary>
        public static bool IsPortFree(int port)
        {
            // Binding succeeds unless a socket listens there; connections closing on the port don't count.
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Raised with the freshly loaded metabase whenever the file changes on disk, whichever
        /// process changed it.
        /// </summary>
        public static event MetabaseUpdatedHandler MeatabaseFileUpdated
        {
            add
            {
                lock (serializer)
                {
                    updated += value;
                    if (watcher == null)
                        StartWatching();
                }
            }
            remove
            {
                lock (serializer)
                    updated -= value;
            }
        }

        private static void StartWatching()
        {
            string folder = Path.GetDirectoryName(ConfigFileLocation);
            Directory.CreateDirectory(folder);
            // A save raises several events; the timer waits for them to settle and then reloads once.
            reloadTimer = new Timer(RaiseUpdated);
            watcher = new FileSystemWatcher(folder, Path.GetFileName(ConfigFileLocation));
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.Attributes;
            FileSystemEventHandler changed = delegate { reloadTimer.Change(300, Timeout.Infinite); };
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Renamed += delegate { reloadTimer.Change(300, Timeout.Infinite); };
            watcher.EnableRaisingEvents = true;
        }

        private static void RaiseUpdated(object state)
        {
            MetabaseUpdatedHandler handler = updated;
            if (handler != null)
                handler(Load());
        }
    }
}
