/*
 * Hosts ASP.NET applications on Cassini.Server instances, either as a Windows service or from
 * console commands chosen by the command line. With no arguments it runs as a service. OnStart
 * loads the metabase and starts a server thread for each registered application this CLR version
 * should handle. It also subscribes to metabase-file updates, which stop and restart every
 * application, and starts a background thread that pings keep-running applications at a configured
 * interval until OnStop sets the stop event. The apps list is shared by these threads and is only
 * touched under its SyncRoot lock.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using Cassini;
using System.Configuration;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using CassiniConfiguration;

namespace CassiniService
{
    public partial class Service1 : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Serves both as the HTTP timeout of each ping and as the longest wait for the ping thread
        /// to end on stop.
        /// </summary>
        private const int pingRequestTimeout = 10000;   // 10 sec.
        /// <summary>
        /// Sibling services are recognised by this prefix; the text after it, up to the first
        /// space, is parsed as their CLR version.
        /// </summary>
        private const string cassiniServiceNamePrefix = "ObnoRel Cassini Web Server for ASP.NET ";

        /// <summary>
        /// ToString(2) keeps only major.minor, so CLR 2.0.50727 gives a source name ending in "2.0
        /// Service".
        /// </summary>
        internal static readonly string EventSource = String.Format("ObnoRel Cassini {0} Service", Environment.Version.ToString(2) );
        
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Holds WebAppEntry objects. StartAllApps, StopAllApps and PingAllApps run on different
        /// threads and each takes apps.SyncRoot.
        /// </summary>
        private System.Collections.ArrayList apps = new System.Collections.ArrayList();
        private Thread keepRunningThread = null;
        /// <summary>
        /// Stays unset while the service runs; setting it ends the ping loop, and OnStart resets it
        /// so a later start loops again.
        /// </summary>
        private ManualResetEvent serviceStoppedEvent = new ManualResetEvent(false);

        public Service1()
        {
            InitializeComponent();
        }

		private static int KeepRunningPingInterval
		{
			get
			{
				// The setting is read and parsed on each access, and a missing or non-numeric
				// value throws; 5 minutes gives 5 * 60 * 1000 = 300000 ms.
				int minutes = int.Parse( ConfigurationSettings.AppSettings["PingKeepRunningEverySoMinutes"] );
				return minutes * 60 * 1000;
			}
		}

        private static void PrintUsage()
        {
            string[] args = Environment.GetCommandLineArgs();
            Console.WriteLine("\nUsage:\n");
            // args[0] is the executable path, and FileInfo.Name drops its folder so the usage
            // shows the bare file name.
            Console.WriteLine("{0} /run PhysicalAppFolder [<defaultDocument>] [<port>] [<browser path> | nobrowser]", new FileInfo(args[0]).Name);
            Console.WriteLine("{0} /register PhysicalAppFolder [AppGUID] [defaultDocumnt] [port] [/DontKeepRunning]", new FileInfo(args[0]).Name);
            Console.WriteLine("{0} /unregister AppGUID", new FileInfo(args[0]).Name);
            Console.WriteLine("\nCommands:");
            Console.WriteLine("\t/run \t\t- launches an ASP.NET application under Cassini server.");
            Console.WriteLine("\t/register \t- registers an ASP.NET application with Cassini.");
            Console.WriteLine("\t/unregister \t- unregisters an ASP.NET application from Cassini.");

            Console.Write("\nPress Enter to exit...");
            Console.ReadLine();
            Thread.Sleep(300);
        }
        /// <summary>
        /// Emulates service execution in Console application. 
        /// For debugging.
        /// </summary>
        private static void SimulateServiceInConsoleMode()
        {
            // OnStart and OnStop are called directly, so the same start and stop paths as the real
            // service run in a console window.
            Service1 service1 = new Service1();
            service1.OnStart(new string[] { });

            Console.Write("Press Enter to stop the web server.");
            Console.ReadLine();

            service1.OnStop();
        }
        private static string VerifyFolder(string folder)
        {
            // The folder is returned unchanged so the call can sit inline in an assignment.
            if (!Directory.Exists(folder))
                throw new ApplicationException(string.Format("Folder \"{0}\" does not exist.", folder));
            return folder;
        }
        private static string VerifyDefaultDoc(string folder, string document)
        {
            // The document is taken relative to the folder; Path.Combine returns the document
            // itself if it is a rooted path.
            string docPath = Path.Combine(folder, document);
            if (!File.Exists(docPath))
                throw new ApplicationException(string.Format("File \"{0}\" does not exist.", docPath));
            return document;
        }
        private static Guid GetUnregisterParm()
        {
            string[] args = Environment.GetCommandLineArgs();
            // args[2] must be a GUID string, or the Guid constructor throws; RunAsConsole only
            // gets here with at least three arguments.
            return new Guid(args[2]);
        }
        private static void GetRunParameters(
            out string physicalPath,
            out string defaultDocument,
            out int port,
            out string browser,
            out bool showBrowser
            )
        {
            // The process's own command line is used, so args[0] is the executable, args[1] the
            // action and the parameters start at index 2.
            string[] args = Environment.GetCommandLineArgs();
            
            physicalPath = VerifyFolder(args[2]);

            // Default Document is 3rd argument
            defaultDocument = "webform1.aspx";
            // The default document is only checked against the folder when it is given on the
            // command line.
            if (args.Length > 3)
            {
                defaultDocument = VerifyDefaultDoc(physicalPath, args[3]);
            }

            // Port comes in the 4-th argument
            port = 0;
            if (args.Length > 4)
            {
                port = int.Parse(args[4]);
            }
            // An explicit 0 acts like no port, so "/run C:\site default.aspx 0" serves on a free
            // port found by the metabase.
            if (port == 0)
                port = Metabase.Load().FindFreeTcpPort();

            // Browser comes in the 5-th argument
            browser = "IExplore.exe";
            if (args.Length > 5)
            {
                browser = args[5];
            }
            // The test ignores case, so "NoBrowser" also suppresses the browser; any other value
            // is started as the browser program.
            showBrowser = browser.ToLower() != "nobrowser";
        }
        private static void GetRegisterParameters(
            out string physicalPath,
            out Guid applicationID,
            out string defaultDocument,
            out int port,
            out bool keepRunning
            )
        {
            string[] args = Environment.GetCommandLineArgs();

            // The argument positions match the /register usage line. The folder must exist, or an
            // exception is thrown.
            physicalPath = VerifyFolder(args[2]);

            // Application ID is 3rd argument; a new one is made when it is absent
            applicationID = Guid.NewGuid();
            if (args.Length > 3)
            {
                applicationID = new Guid(args[3]);
            }

            // Default Document is 4th argument; when absent the server serves Default.aspx
            defaultDocument = string.Empty;
            if (args.Length > 4)
            {
                defaultDocument = VerifyDefaultDoc(physicalPath, args[4]);
            }

            // Port comes in the 5-th argument. Port 0, or no port given, lets the metabase pick
            // a free TCP port when the application is registered.
            port = 0;
            if (args.Length > 5)
            {
                port = int.Parse(args[5]);
            }

            // The application is kept running unless the 6-th argument is /DontKeepRunning
            keepRunning = true;
            if (args.Length > 6)
            {
                // Trim strips leading and trailing dashes and slashes, so "/DontKeepRunning" and
                // "-dontkeeprunning" both turn it off; any other sixth argument keeps it on.
                keepRunning = args[6].Trim(new char[]{'-', '/'}).ToLower() != "dontkeeprunning";
            }
        }
        private static void RunStandaloneApp()
        {
            string physicalPath, defaultDocument, browser;
            int port;
            bool showBrowser;

            GetRunParameters(out physicalPath, out defaultDocument, out port, out browser, out showBrowser);
            RunStandaloneApp(physicalPath, port, defaultDocument, browser, showBrowser);
        }
        private static void RunStandaloneApp(string physicalPath, int port, string defaultDocument, string browser, bool showBrowser)
        {
            Console.WriteLine(string.Format("ObnoRel Cassini is serving ASP.NET {2} application\nfrom \"{0}\"\nat port {1}.", physicalPath, port, Environment.Version.ToString(2)));
            // Virtual path "/" places the application at the root of its port.
            Cassini.Server server = new Cassini.Server(port, "/", physicalPath, defaultDocument);
            server.Start();

            if (showBrowser)
            {
                string url = string.Format("http://{0}:{1}/", IPAddress.Loopback, port);

                // The server keeps serving while the started browser process runs, and stops once
                // it exits.
                Process proc = Process.Start(browser, url);

                proc.WaitForExit();
            }
            else
            {
                Console.Write("\nPress Enter to exit...");
                Console.ReadLine();
            }

            Console.Write("Stopping Cassini...");
            server.Stop();
        }
        private static void RegisterApp()
        {
            string physicalPath, defaultDocument;
            Guid applicationID;
            int port;
            bool keepRunning;

            GetRegisterParameters(out physicalPath, out applicationID, out defaultDocument, out port, out keepRunning);

            ApplicationEntry entry = new ApplicationEntry( applicationID, string.Empty, string.Empty, port, physicalPath, defaultDocument, keepRunning );
            Metabase metabase = Metabase.Load();
            metabase.RegisterApplication(entry, true);
            // Port and ID are read back from the entry after RegisterApplication, so the message
            // shows the entry's values at that point; the ID is an upper-cased GUID.
            Console.WriteLine(string.Format("Application \"{0}\" has been registered with ID {1} at port {2}.", entry.GetFriendlyName(), entry.ApplicationID.ToString().ToUpper(), entry.Port));
        }
        private static void UnregisterApp()
        {
            Guid appID = GetUnregisterParm();
            // The removed entry is returned only so its friendly name can be printed.
            ApplicationEntry entryRemoved = Metabase.UnregisterApplication(appID);
            Console.WriteLine(string.Format("Application \"{0}\" has been unregistered successfully.", entryRemoved.GetFriendlyName()));
        }
        private static void RunAsService()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Service1(), };
            // Blocks until the service is stopped.
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }
        private static void RunAsConsole(string[] args)
        {
            // Dashes and slashes are trimmed and case is dropped, so "/Run", "-run" and "RUN" all
            // select the same action.
            string action = args[1].Trim(new char[]{'-', '/'} ).ToLower();

            // The debug forms are tested before the argument count, so they work with a single
            // argument.
            if (action == "debug" || action == "servicedebug" || action == "debugservice" )
            {
                SimulateServiceInConsoleMode();
            }
            else if (args.Length < 3 || action == "?" || action == "h" || action == "help")
            {
                // Every other command needs something after the action, so a two-argument line
                // such as "/run" shows the usage.
                PrintUsage();
            }
            else
            {

                try
                {
                    switch (action)
                    {
                        case "run":
                            RunStandaloneApp();
                            break;
                        case "register":
                            RegisterApp();
                            break;
                        case "unregister":
                            UnregisterApp();
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure in a command gives exit code 1 and prints the full exception,
                    // then waits for Enter so the console text can be read.
                    Environment.ExitCode = 1;
                    Console.WriteLine(e.ToString());

                    Console.Write("\nPress Enter to exit...");
                    Console.ReadLine();
                }
            }
        }
        internal static void RunCassini()
        {
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs includes the executable path, so a length of 1 means no arguments
            // were given.
            if (args == null || args.Length == 1)
            {
                Console.WriteLine("Attempting to run Cassini as windows service.\nUse /? parameter to find out about how to use Cassini in console mode.");
                RunAsService();
            }
            else
            {
                RunAsConsole(args);
            }
        }


		#region Windows service boring staff
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // Service1
            // 
            this.ServiceName = "Cassini by ObnoRel";

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
		#endregion


        /// <summary>
        /// Checks to see if this web app is not pointing to an unsupported CLR version.
        /// </summary>
        /// <param name="appFramework"></param>
        /// <returns></returns>
        private static bool IsSupportedFramework(string appFramework)
        {
            // Version("1.1") <= 2.0.50727 is true, and "2.0" is also accepted on CLR 2.0.50727
            // because the unset build part compares lower; a string without a dot throws.
            Version frameworkVersion = new Version(appFramework);
            return frameworkVersion <= Environment.Version;
        }
        /// <summary>
        /// This method checks to see that the app framework is not pointing
        /// to a local CLR version for which a Cassini window service
        /// exists.
        /// </summary>
        /// <param name="appFramework"></param>
        /// <returns></returns>
        private bool HasDedicatedVersionOfCassini(string appFramework)
        {
            Version appFrameworkVersion = new Version(appFramework);
            foreach (ServiceController controller in ServiceController.GetServices())
            {
                // This service's own name, the assembly title from ProjectInstaller, is skipped so
                // it never defers to itself.
                if (controller.ServiceName == ProjectInstaller.ServiceName)
                    continue;
                if (controller.ServiceName.StartsWith(cassiniServiceNamePrefix))
                {
                    // A service named with the prefix followed by "1.1 Service" yields "1.1"; text
                    // that is not a version makes the Version constructor throw.
                    string versionOfCassini = controller.ServiceName.Substring(cassiniServiceNamePrefix.Length).Split(' ')[0];
                    Version cassiniVersion = new Version(versionOfCassini);
                    // The oldest service whose CLR is at least the app's version takes the app, so
                    // this instance defers to a sibling between the app's CLR and its own.
                    if (appFrameworkVersion <= cassiniVersion && cassiniVersion < new Version(Environment.Version.ToString(2)))
                        return true;
                }
            }
            // Reached when no sibling lies in that range. For example, a 1.0 app on a 2.0 service
            // with only another 2.0 sibling fails 2.0 < 2.0.
            return false;
        }
        /// <summary>
        /// This method checks to see the application was created on/for this framework version.
        /// 
        /// It also prevents any cross-loading from the 1.0 machine.config to 1.1/2.0 apps by ignoring
        /// an unknown web.config configSections that can be of the same name in different apps.
        /// </summary>
        /// <param name="appFramework"></param>
        /// <returns></returns>
        private bool IsMyFrameworkToHandle(string appFramework)
        {
            // An exact major.minor match is accepted at once, without looking for sibling
            // services.
            if (appFramework == Environment.Version.ToString(2))
                return true;

            // An application built for a newer CLR, such as "4.0" on CLR 2.0, is never taken.
            if (!IsSupportedFramework(appFramework))
                return false;

            if (HasDedicatedVersionOfCassini(appFramework))
                return false;

            return true;
        }

        private void StartAllApps(Metabase metabase )
        {
            lock (apps.SyncRoot)
            {
                // The list is rebuilt from scratch; StopAllApps has already stopped and cleared
                // the previous entries when this runs from RestartAllApps.
                apps.Clear();
                foreach (ApplicationEntry appEntry in metabase.Applications)
                {
                    if (IsMyFrameworkToHandle(appEntry.FrameworkVersion))
                        apps.Add(new Service1.WebAppEntry(appEntry));
                }
                foreach (Service1.WebAppEntry app in apps)
                {
                    // Each Start runs on its own thread, so the loop and the lock do not wait for
                    // any server to come up.
                    Thread appThread = new Thread(new ThreadStart(app.Start));
                    appThread.Name = string.Format("Cassini application thread. Port {0}, Application \"{1}\".", app.appConfiguration.Port, app.appConfiguration.GetFriendlyName());
                    appThread.Start();
                }
            }
        }

        private void StopAllApps()
        {
            lock (apps.SyncRoot)
            {
                // Stops run one after another under the lock, and each can wait up to 1.5 s for
                // its port, so n applications can take about 1.5n seconds.
                foreach (Service1.WebAppEntry app in apps)
                {
                    app.Stop();
                }
                apps.Clear();
            }
        }
        private void RestartAllApps(Metabase metabase)
        {
            StopAllApps();
            Thread.Sleep(100);
            StartAllApps(metabase);
            // Pings at once, so keep-running applications get a request right after a restart
            // instead of waiting a full interval.
            PingAllApps();
        }
        private void StartKeepRunningMonitorThread()
        {
            keepRunningThread = new Thread(new ThreadStart(PingPreloadAppsLoop));
            // As a background thread it does not keep the process alive, and its low priority
            // keeps pinging behind request work.
            keepRunningThread.IsBackground = true;
            keepRunningThread.Name = "Cassini \"Keep Running\" ping thread";
            keepRunningThread.Priority = ThreadPriority.BelowNormal;
            keepRunningThread.Start();
        }
        private static void SendPingRequest(Object urlObj)
        {
            string urlString = (string)urlObj;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlString);
            request.KeepAlive = false;
            // Each ping gets a new, empty cookie container, so no cookies carry over from one ping
            // to the next.
            request.CookieContainer = new CookieContainer();
            request.Timeout = pingRequestTimeout;
            // Every error, including timeouts and error status codes reported as WebException, is
            // swallowed because a ping only has to reach the application.
            try
            {
                WebResponse response = request.GetResponse();
                if (response != null)
                {
                    response.Close();
                }
            }
            catch
            {
            }
        }
        private void PingAllApps()
        {
            lock (apps.SyncRoot)
            {
                foreach (Service1.WebAppEntry app in apps)
                {
                    // Requests go to the thread pool, so the lock is held only while queueing, not
                    // for up to 10 s per request.
                    if (app.appConfiguration.KeepRunning)
                        ThreadPool.QueueUserWorkItem(new WaitCallback(SendPingRequest), app.appConfiguration.GetLocalhostUrl());
                }
            }
        }
        private void PingPreloadAppsLoop()
        {
            // Start pinging with waiting, but simultainously schedule for stopping.
            do
            {
                // The first ping happens before any wait. WaitOne returns false on timeout, which
                // loops again, and true once the event is set, which ends the thread.
                PingAllApps();
            }
            // Repeat every configured interval. If event serviceStoppedEvent is set, bail out and end thread.
            while (!serviceStoppedEvent.WaitOne(KeepRunningPingInterval, false));
        }

        private void StopKeepRunningThread()
        {
            // The priority is raised so the below-normal thread gets scheduled promptly to see the
            // event; Join gives up after 10 s and stopping continues anyway.
            keepRunningThread.Priority = ThreadPriority.Normal;
            serviceStoppedEvent.Set();
            keepRunningThread.Join(pingRequestTimeout);
        }
        
        protected override void OnStart(string[] args)
        {
            // Applications start before the handler is attached, so MetabaseChanged only fires for
            // later file updates.
            StartAllApps(Metabase.Load());
			// The static event keeps its handlers beyond this call; removing first leaves at most
			// one copy of this handler, since delegates with the same target and method compare
			// equal.
			Metabase.MeatabaseFileUpdated -= new Metabase.MetabaseUpdatedHandler(MetabaseChanged);
			Metabase.MeatabaseFileUpdated += new Metabase.MetabaseUpdatedHandler(MetabaseChanged);

			// OnStop sets the event, so without this reset a second OnStart would end the ping
			// loop after its first pass.
			serviceStoppedEvent.Reset();
			StartKeepRunningMonitorThread();
        }

        protected override void OnStop()
        {
            // Detaching first keeps a metabase change during shutdown from restarting applications
            // that are being stopped.
            Metabase.MeatabaseFileUpdated -= new Metabase.MetabaseUpdatedHandler(MetabaseChanged);
            StopAllApps();
            StopKeepRunningThread();
        }
        /// <summary>
        /// Receives the updated metabase from the event and logs every entry, including ones this
        /// service will not handle, before restarting.
        /// </summary>
        private void MetabaseChanged(Metabase metabase)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Cassini service restarts itself due to metabase change.\nMetabase Services:\n\n");
            foreach (ApplicationEntry entry in metabase.Applications)
            {
                sb.AppendFormat("Application: {0}, Port: {1}, CLR Version: {2}\n", entry.GetFriendlyName(), entry.Port, entry.FrameworkVersion);
            }
            // Event ID 0 marks restart messages, 1 start results and 2 stop results, as
            // WebAppEntry uses them.
            EventLog.WriteEntry(EventSource, sb.ToString(), EventLogEntryType.Information, 0);

            RestartAllApps(metabase);
        }

        /// <summary>
        /// Pairs one metabase entry with its running server. Start and Stop are Synchronized, so
        /// they lock the instance and never overlap.
        /// </summary>
        internal class WebAppEntry
        {
            internal ApplicationEntry appConfiguration;
            /// <summary>
            /// Written by the application thread in Start and read by Stop on another thread.
            /// </summary>
            private volatile Server server;
            /// <summary>
            /// Set by Stop. Start and Stop run one at a time, so a Start that comes after Stop
            /// creates no server that nobody would stop.
            /// </summary>
            private bool stopped = false;

            internal WebAppEntry(ApplicationEntry applicationConfiguration)
            {
                appConfiguration = applicationConfiguration;
                server = null;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            internal void Start()
            {
                if (stopped)
                    return;
                // Failures, such as a port already in use, are logged as errors and not rethrown,
                // so the application thread does not end with an unhandled exception.
                try
                {
                    server = new Server(appConfiguration.Port, "/", appConfiguration.PhysicalPath, appConfiguration.DefaultDocument);
                    server.Start();
                    EventLog.WriteEntry(Service1.EventSource, string.Format("Successfully started Cassini web application [{0}, \"{1}\"].", appConfiguration.Port, appConfiguration.GetFriendlyName()), EventLogEntryType.Information, 1);
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(Service1.EventSource, string.Format("Exception in Cassini web application [{0}, \"{1}\"].\nException:\n{2}", appConfiguration.Port, appConfiguration.GetFriendlyName(), e), EventLogEntryType.Error, 1);
                }
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            internal void Stop()
            {
                stopped = true;
                // The server is null when Start never ran, its constructor threw, or Stop already
                // ran; a warning is logged instead.
                if (server == null)
                {
                    EventLog.WriteEntry(Service1.EventSource, string.Format("Server object was discarded for Cassini web application [{0}, \"{1}\"].", appConfiguration.Port, appConfiguration.GetFriendlyName()), EventLogEntryType.Warning, 2);
                    return;
                }

				// The port is kept before the server reference is dropped so the release check
				// below can poll it.
				int port = server.Port;
                server.Stop();
                // Clearing the reference makes a second Stop log the warning instead of stopping
                // the server twice.
                server = null;

                int maxStopChecks = 15;     // 1.5 sec

                int i;
                // Polls every 100 ms, at most 15 times, so the wait is about 1.5 s.
                for (i = 0; i < maxStopChecks && !Metabase.IsPortFree(port); i++)
                {
                    Thread.Sleep(100);
                }

                // i below 15 means the port became free in time; freed on the third check, i is 2.
                if (i < maxStopChecks)
                    EventLog.WriteEntry(Service1.EventSource, string.Format("Stopped Cassini web application [{0}, \"{1}\"].", appConfiguration.Port, appConfiguration.GetFriendlyName()), EventLogEntryType.Information, 2);
                else
                    EventLog.WriteEntry(Service1.EventSource, string.Format("Cassini web application [{0}, \"{1}\"] was stopped but the port was not successfully released.", appConfiguration.Port, appConfiguration.GetFriendlyName()), EventLogEntryType.Warning, 2);
            }
        }
    }
}
