using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Hosting;

namespace Cassini
{
    /// <summary>
    /// Serves one ASP.NET application on a TCP port. Connections are accepted in this AppDomain;
    /// each request is handed to a Host that lives in the application's own AppDomain.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// The longest that requests still running after Stop hold back the application's unload.
        /// </summary>
        private const int unloadTimeout = 30000;   // 30 sec.
        /// <summary>
        /// Held by every Server while it creates an application's AppDomain or unloads one: Mono
        /// fails to load types in a new AppDomain while another one unloads.
        /// </summary>
        private static readonly object domainLock = new object();

        private readonly int port;
        private readonly string virtualPath;
        private readonly string physicalPath;
        private readonly string defaultDocument;
        private Socket listener;
        private Host host;
        private volatile bool stopped;
        private int requestsInFlight;

        public Server(int port, string virtualPath, string physicalPath, string defaultDocument)
        {
            this.port = port;
            this.virtualPath = virtualPath;
            this.physicalPath = physicalPath;
            this.defaultDocument = defaultDocument;
        }

        public int Port
        {
            get { return port; }
        }

        /// <summary>
        /// Listens on the port on all addresses; a port in use throws.
        /// </summary>
        public void Start()
        {
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Any, port));
            listener.Listen(100);
            GetHost();
            Thread acceptThread = new Thread(new ParameterizedThreadStart(AcceptConnections));
            acceptThread.IsBackground = true;
            acceptThread.Name = string.Format("Cassini listener. Port {0}.", port);
            acceptThread.Start(listener);
        }

        /// <summary>
        /// Closes the listener, which frees the port at once, and unloads the application once the
        /// requests it is serving have ended, without waiting for that.
        /// </summary>
        public void Stop()
        {
            listener.Close();
            stopped = true;
            // A foreground thread: a process that ends after Stop still lets those requests end.
            Thread unloadThread = new Thread(new ThreadStart(Unload));
            unloadThread.Name = string.Format("Cassini unload. Port {0}.", port);
            unloadThread.Start();
        }

        private void Unload()
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (Thread.VolatileRead(ref requestsInFlight) > 0 && waited.ElapsedMilliseconds < unloadTimeout)
                Thread.Sleep(100);
            lock (this)
            {
                if (host != null)
                {
                    // Returns once the application's AppDomain is gone: a process that ends while
                    // Mono unloads an AppDomain can hang.
                    lock (domainLock)
                    {
                        try
                        {
                            AppDomain.Unload(host.Domain);
                        }
                        catch (AppDomainUnloadedException)
                        {
                        }
                    }
                    host = null;
                }
            }
        }

        private void RequestEnded()
        {
            Interlocked.Decrement(ref requestsInFlight);
        }

        private Host GetHost()
        {
            lock (this)
            {
                if (host == null)
                {
                    lock (domainLock)
                        host = (Host) ApplicationHost.CreateApplicationHost(typeof(Host), virtualPath, physicalPath);
                    host.Configure(virtualPath, physicalPath, defaultDocument);
                }
                return host;
            }
        }

        private void AcceptConnections(object state)
        {
            Socket socket = (Socket) state;
            while (true)
            {
                Socket client;
                try
                {
                    client = socket.Accept();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }
                ThreadPool.QueueUserWorkItem(new WaitCallback(ServeConnection), client);
            }
        }

        private void ServeConnection(object state)
        {
            Connection connection = new Connection((Socket) state);
            try
            {
                byte[] request = connection.ReadRequest();
                Interlocked.Increment(ref requestsInFlight);
                connection.Ended = new ThreadStart(RequestEnded);
                // A request that comes after Stop, on a connection accepted before it, is not served.
                if (request == null || stopped)
                {
                    connection.Close();
                    return;
                }
                try
                {
                    GetHost().ProcessRequest(request, connection);
                }
                catch (AppDomainUnloadedException) when (!stopped)
                {
                    // ASP.NET unloaded the application (a changed file, for one): load it again.
                    lock (this)
                        host = null;
                    GetHost().ProcessRequest(request, connection);
                }
            }
            catch (Exception)
            {
                connection.Close();
            }
        }
    }
}
