/*
 * Runs inside the application's AppDomain and holds the paths and default document that each
 * Request reads while parsing, so Configure must run before the first request. ProcessRequest
 * wraps the raw bytes and the Connection in a Request and hands it to the ASP.NET runtime. The
 * null lease keeps the remoted object alive indefinitely.
 */
using System;
using System.Web;

namespace Cassini
{
    /// <summary>
    /// Lives in the application's AppDomain, made by ApplicationHost.CreateApplicationHost, and
    /// runs each request through the ASP.NET runtime.
    /// </summary>
    internal class Host : MarshalByRefObject
    {
        internal string VirtualPath;
        internal string PhysicalPath;
        internal string DefaultDocument;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Configure(string virtualPath, string physicalPath, string defaultDocument)
        {
            VirtualPath = virtualPath;
            PhysicalPath = physicalPath;
            DefaultDocument = defaultDocument;
        }

        public void ProcessRequest(byte[] request, Connection connection)
        {
            try
            {
                HttpRuntime.ProcessRequest(new Request(this, request, connection));
            }
            catch (Exception)
            {
                // Closing the connection also fires its Ended callback, so a request that failed
                // here still counts as finished.
                connection.Close();
            }
        }

        public AppDomain Domain
        {
            get { return AppDomain.CurrentDomain; }
        }
    }
}
