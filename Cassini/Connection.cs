using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Cassini
{
    /// <summary>
    /// One client connection. It stays in the server's AppDomain; the Host writes the response
    /// through it from the application's AppDomain.
    /// </summary>
    internal class Connection : MarshalByRefObject
    {
        private readonly Socket socket;
        /// <summary>
        /// Called once, on the first Close, for a connection whose request is being served.
        /// </summary>
        internal ThreadStart Ended;

        internal Connection(Socket socket)
        {
            this.socket = socket;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string RemoteAddress
        {
            get { return ((IPEndPoint) socket.RemoteEndPoint).Address.ToString(); }
        }

        public int RemotePort
        {
            get { return ((IPEndPoint) socket.RemoteEndPoint).Port; }
        }

        public string LocalAddress
        {
            get { return ((IPEndPoint) socket.LocalEndPoint).Address.ToString(); }
        }

        public int LocalPort
        {
            get { return ((IPEndPoint) socket.LocalEndPoint).Port; }
        }

        /// <summary>
        /// Reads one request: its headers and as many body bytes as Content-Length gives. Null when
        /// the client closes the connection first.
        /// </summary>
        internal byte[] ReadRequest()
        {
            MemoryStream received = new MemoryStream();
            byte[] buffer = new byte[8192];
            int headersLength = -1;
            int contentLength = 0;
            while (headersLength < 0 || received.Length < headersLength + contentLength)
            {
                int count = socket.Receive(buffer);
                if (count == 0)
                    return null;
                received.Write(buffer, 0, count);
                if (headersLength >= 0)
                    continue;
                string text = Encoding.ASCII.GetString(received.GetBuffer(), 0, (int) received.Length);
                int end = text.IndexOf("\r\n\r\n");
                if (end < 0)
                    continue;
                headersLength = end + 4;
                string headers = text.Substring(0, end);
                Match match = Regex.Match(headers, @"\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                if (match.Success)
                    contentLength = int.Parse(match.Groups[1].Value);
                if (Regex.IsMatch(headers, @"\nExpect:\s*100-continue", RegexOptions.IgnoreCase))
                    Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }
            return received.ToArray();
        }

        public void Write(byte[] data)
        {
            socket.Send(data);
        }

        /// <summary>
        /// Ends the connection; a connection already closed is left as it is.
        /// </summary>
        public void Close()
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            socket.Close();
            ThreadStart ended = Interlocked.Exchange(ref Ended, null);
            if (ended != null)
                ended();
        }
    }
}
