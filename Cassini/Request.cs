/*
 * Turns the bytes gathered by Connection.ReadRequest into a request line, headers and body, then
 * answers the ASP.NET runtime's questions from them. Virtual paths are mapped to disk by cutting
 * off the application's virtual path and joining the rest to its physical folder. The status,
 * headers and body the runtime sends are buffered; FlushResponse writes the status line and
 * headers once, then whatever body is buffered, and EndOfRequest closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Microsoft.Win32.SafeHandles;

namespace Cassini
{
    /// <summary>
    /// One HTTP request as the ASP.NET runtime sees it. The response goes out with
    /// "Connection: close", so the end of the connection ends the body.
    /// </summary>
    internal class Request : HttpWorkerRequest
    {
        private readonly Host host;
        private readonly Connection connection;
        private readonly string verb;
        private readonly string rawUrl;
        private readonly string version;
        private readonly string path;
        private readonly string queryString;
        /// <summary>
        /// Slots are indexed by the runtime's known-header index; a header the client didn't send
        /// stays null, and GetKnownRequestHeader returns that null.
        /// </summary>
        private readonly string[] knownHeaders = new string[RequestHeaderMaximum];
        private readonly List<string[]> unknownHeaders = new List<string[]>();
        private readonly byte[] body;
        private string status = "200 OK";
        private readonly StringBuilder responseHeaders = new StringBuilder();
        private readonly MemoryStream responseBody = new MemoryStream();
        private bool headersSent;

        internal Request(Host host, byte[] request, Connection connection)
        {
            this.host = host;
            this.connection = connection;
            string text = Encoding.ASCII.GetString(request);
            // ASCII decoding gives one char per byte, so this char offset is also the byte offset
            // of the body. ReadRequest only returns after it has seen the blank line, so the
            // offset is never -1 + 4.
            int headersLength = text.IndexOf("\r\n\r\n") + 4;
            string[] lines = text.Substring(0, headersLength - 4).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            verb = requestLine[0];
            rawUrl = requestLine[1];
            // "GET /a HTTP/1.1" splits into three parts; "GET /a" has no version and is treated as
            // HTTP/1.0.
            version = requestLine.Length > 2 ? requestLine[2] : "HTTP/1.0";
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines without a colon, or with an empty name before it, are skipped.
                if (colon <= 0)
                    continue;
                string name = lines[i].Substring(0, colon).Trim();
                string value = lines[i].Substring(colon + 1).Trim();
                int index = GetKnownRequestHeaderIndex(name);
                if (index >= 0)
                    knownHeaders[index] = value;
                else
                    unknownHeaders.Add(new string[] { name, value });
            }
            // The body is every byte after the blank line, already in memory, which is why the
            // entity-body methods below report it as wholly preloaded.
            body = new byte[request.Length - headersLength];
            Array.Copy(request, headersLength, body, 0, body.Length);

            int question = rawUrl.IndexOf('?');
            // The path is unescaped but the query string is kept raw: "/app/a%20b.aspx?x=1" gives
            // path "/app/a b.aspx" and query "x=1".
            path = Uri.UnescapeDataString(question < 0 ? rawUrl : rawUrl.Substring(0, question));
            queryString = question < 0 ? string.Empty : rawUrl.Substring(question + 1);
            // A folder, the application's root among them, serves its default document.
            if (Directory.Exists(MapPath(path)))
            {
                string document = host.DefaultDocument;
                if (document == null || document.Length == 0)
                    document = "Default.aspx";
                // "/docs/" with no default document configured becomes "/docs/Default.aspx";
                // TrimEnd keeps the slash from doubling.
                path = path.TrimEnd('/') + "/" + document;
            }
        }

        public override string GetHttpVerbName() { return verb; }
        public override string GetHttpVersion() { return version; }
        public override string GetRawUrl() { return rawUrl; }
        public override string GetUriPath() { return path; }
        public override string GetFilePath() { return path; }
        /// <summary>
        /// With no path info, the whole path is taken as the file path.
        /// </summary>
        public override string GetPathInfo() { return string.Empty; }
        public override string GetQueryString() { return queryString; }
        /// <summary>
        /// UTF-8 bytes of the raw query string, so any percent escapes stay as they are.
        /// </summary>
        public override byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(queryString); }
        public override string GetRemoteAddress() { return connection.RemoteAddress; }
        public override int GetRemotePort() { return connection.RemotePort; }
        public override string GetLocalAddress() { return connection.LocalAddress; }
        public override int GetLocalPort() { return connection.LocalPort; }
        public override string GetAppPath() { return host.VirtualPath; }
        public override string GetAppPathTranslated() { return host.PhysicalPath; }
        public override string GetFilePathTranslated() { return MapPath(path); }
        public override string GetKnownRequestHeader(int index) { return knownHeaders[index]; }
        public override string[][] GetUnknownRequestHeaders() { return unknownHeaders.ToArray(); }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        /// <summary>
        /// Nothing remains on the socket to read, because the whole body is preloaded.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override string GetUnknownRequestHeader(string name)
        {
            foreach (string[] header in unknownHeaders)
            {
                if (string.Compare(header[0], name, StringComparison.OrdinalIgnoreCase) == 0)
                    return header[1];
            }
            return null;
        }

        public override string MapPath(string virtualPath)
        {
            // The prefix is removed by length, not compared. With VirtualPath "/app",
            // "/app/sub/page.aspx" gives "sub/page.aspx" once trimmed. A path no longer than the
            // application path maps to the physical root.
            string relative = virtualPath.Length > host.VirtualPath.Length ? virtualPath.Substring(host.VirtualPath.Length) : string.Empty;
            return Path.Combine(host.PhysicalPath, relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            // The status is only written at the first flush, so a status set after that is never
            // sent.
            status = statusCode + " " + statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // Each header ends with CRLF, so the extra CRLF appended in FlushResponse closes the
            // header block.
            responseHeaders.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            responseBody.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                SendResponseFromStream(file, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            // ownsHandle is false, so disposing this FileStream leaves the caller's handle open.
            using (FileStream file = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read))
                SendResponseFromStream(file, offset, length);
        }

        private void SendResponseFromStream(Stream stream, long offset, long length)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            // A negative length means the rest of the file: for 1000 bytes at offset 200, the
            // buffer is 800 bytes. The loop stops early at end of stream, and only the bytes
            // actually read are kept.
            byte[] buffer = new byte[length < 0 ? stream.Length - offset : length];
            int count = 0;
            int read;
            while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) > 0)
                count += read;
            responseBody.Write(buffer, 0, count);
        }

        public override bool HeadersSent() { return headersSent; }

        public override void FlushResponse(bool finalFlush)
        {
            if (!headersSent)
            {
                if (responseHeaders.ToString().IndexOf("\nConnection:", StringComparison.OrdinalIgnoreCase) < 0)
                    responseHeaders.Append("Connection: close\r\n");
                // Sent once, UTF-8 encoded, with a blank line ending the headers; later flushes
                // send only body bytes.
                connection.Write(Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\n" + responseHeaders + "\r\n"));
                headersSent = true;
            }
            if (responseBody.Length > 0)
                connection.Write(responseBody.ToArray());
            // Emptying the buffer ensures that no byte is sent twice when the runtime flushes
            // several times.
            responseBody.SetLength(0);
        }

        public override void EndOfRequest()
        {
            // Close also runs the connection's Ended callback.
            connection.Close();
        }
    }
}
