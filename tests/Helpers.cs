/*
 * Shared plumbing for the tests. It finds the repository and build output, makes scratch folders,
 * runs the product's programs under mono while collecting their output, sends HTTP requests with
 * HttpWebRequest, and sets the machine's metabase file aside. The assembly attribute turns off
 * parallel tests. That matters because tests change process-wide state such as TEMP, the current
 * directory and the single metabase file. A typical test makes a folder with Repo.NewFolder or
 * NewApp and starts a MonoProgram. It then talks to the program through Http.Send and Http.Form,
 * and ends it with PressEnter or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using CassiniConfiguration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Repo
    {
        /// <summary>
        /// The test assembly's folder. Its name is taken as the build configuration, so the
        /// assembly must sit directly in bin/&lt;configuration&gt;.
        /// </summary>
        private static readonly DirectoryInfo testsBin = new FileInfo(typeof(Repo).Assembly.Location).Directory;
        public static readonly string Root = FindRoot(testsBin);
        public static readonly string Configuration = testsBin.Name;
        public static readonly string Site = Path.Combine(Root, "002_CassiniExplorer", "src");

        private static string FindRoot(DirectoryInfo folder)
        {
            // Walks up parent folders until one holds BackEnd.slnx. Past the file system root,
            // Parent is null, so a missing solution file ends in an exception.
            return File.Exists(Path.Combine(folder.FullName, "BackEnd.slnx")) ? folder.FullName : FindRoot(folder.Parent);
        }

        public static string Bin(string part)
        {
            // For example, Bin("003_CassiniService") under a Debug build gives
            // Root/003_CassiniService/bin/Debug.
            return Path.Combine(Root, part, "bin", Configuration);
        }

        public static string NewFolder(params string[] files)
        {
            // A GUID in N format (32 hex digits, no dashes) keeps folders apart. Nothing here
            // deletes them.
            string folder = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // files alternates names and contents, so an odd count throws for the last name's
            // missing content.
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
            return folder;
        }

        /// <summary>A folder holding a page with a postback form, a Default.aspx and a static file.</summary>
        public static string NewApp()
        {
            return NewFolder(
                "Page.aspx", "<%@ Page Language=\"C#\" %><html><body><form runat=\"server\"><asp:TextBox id=\"t\" runat=\"server\"/></form>Page of <%= Request.QueryString[\"q\"] %></body></html>",
                "Default.aspx", "<%@ Page Language=\"C#\" %>Default at <%= Request.Path %>",
                "static.txt", "static file");
        }

        public static int FreePort()
        {
            return Metabase.Load().FindFreeTcpPort();
        }
    }

    /// <summary>A program of the product run under mono with the environment the README gives.</summary>
    internal sealed class MonoProgram : IDisposable
    {
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public MonoProgram(string folder, string exe, string args, string workingDirectory = null, bool iomap = false)
        {
            // Only the program path is quoted; callers pass args as one string and quote any part
            // with spaces themselves.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, exe) + "\" " + args);
            info.UseShellExecute = false;
            // Input is redirected so PressEnter can answer the program; output and error are
            // redirected so both can be collected.
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            info.WorkingDirectory = workingDirectory ?? folder;
            // MONO_PATH makes mono resolve assemblies from the program's own folder;
            // LD_LIBRARY_PATH adds the site's bin folder for native libraries.
            info.EnvironmentVariables["MONO_PATH"] = folder;
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Repo.Site, "bin");
            if (iomap)
            {
                // MONO_IOMAP=all makes mono map Windows-style paths and case. windir points at the
                // repository's stubs/windows folder.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["windir"] = Path.Combine(Repo.Root, "stubs", "windows");
            }
            Process = Process.Start(info);
            // Both streams raise events on pool threads, so the shared builder is locked, and
            // lines from the two are interleaved in arrival order.
            Process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
            Process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public static MonoProgram Service(string args)
        {
            // The service runs from its own bin folder, which is also its working directory, with
            // iomap on.
            return new MonoProgram(Repo.Bin("003_CassiniService"), "CassiniService.exe", args, null, true);
        }

        /// <summary>Runs the service's command line to its end with no input, as a script would.</summary>
        public static int RunService(string args, out string output)
        {
            using (MonoProgram program = Service(args))
                return program.PressEnter(out output);
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public int PressEnter(out string text)
        {
            // Sends one line and then closes input, so a program waiting for Enter goes on and one
            // reading to the end sees end of input.
            Process.StandardInput.WriteLine();
            Process.StandardInput.Close();
            // A program still running after 60 seconds fails the test here; Dispose then kills it.
            Xunit.Assert.True(Process.WaitForExit(60000), "the program did not end");
            // The wait with no timeout also waits for the redirected streams to drain, so Output
            // is complete.
            Process.WaitForExit();
            text = Output;
            return Process.ExitCode;
        }

        public void Dispose()
        {
            // Only a running process is killed, so disposing after PressEnter does nothing.
            if (!Process.HasExited)
                Process.Kill();
        }
    }

    internal sealed class Response
    {
        public int Status;
        public string Body;
        public string Location;
    }

    internal static class Http
    {
        /// <summary>GET, or POST of the form when one is given; redirects are not followed. A
        /// server still starting is waited for.</summary>
        public static Response Send(string url, Dictionary<string, string> form = null, string header = null)
        {
            // Up to 121 tries, 500 ms apart (about a minute), while the connection fails with no
            // response. Any HTTP answer, 4xx and 5xx included, is returned at once.
            for (int attempt = 0; ; attempt++)
            {
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
                // Redirects are not followed, so tests can see the 302 and its Location.
                request.AllowAutoRedirect = false;
                request.Timeout = 60000;
                if (header != null)
                    request.Headers.Add(header);
                try
                {
                    if (form != null)
                    {
                        StringBuilder body = new StringBuilder();
                        foreach (KeyValuePair<string, string> field in form)
                            body.Append(HttpUtility.UrlEncode(field.Key)).Append('=').Append(HttpUtility.UrlEncode(field.Value)).Append('&');
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                        using (Stream stream = request.GetRequestStream())
                            stream.Write(bytes, 0, bytes.Length);
                    }
                    return Read((HttpWebResponse) request.GetResponse());
                }
                catch (WebException e) when (e.Response != null)
                {
                    return Read((HttpWebResponse) e.Response);
                }
                catch (WebException) when (attempt < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private static Response Read(HttpWebResponse response)
        {
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return new Response { Status = (int) response.StatusCode, Location = response.Headers["Location"], Body = reader.ReadToEnd() };
        }

        /// <summary>The page's hidden fields, with the given fields added, as a browser posts them.</summary>
        public static Dictionary<string, string> Form(string page, params string[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Picks up only hidden inputs written in the order type, name, id, value. Values are
            // HTML-decoded back to what a browser would send.
            foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value);
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return form;
        }

        public static bool Refused(int port)
        {
            try
            {
                // A completed connection means something is listening. A SocketException, such as
                // a refused connection, counts as refused.
                using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    return false;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return true;
            }
        }
    }

    /// <summary>Sets the machine's metabase aside for a test class and puts it back after.</summary>
    public sealed class CleanMetabase : IDisposable
    {
        /// <summary>
        /// The machine's metabase is kept beside it under this name while tests run.
        /// </summary>
        private readonly string saved = Metabase.ConfigFileLocation + ".saved-by-tests";

        public CleanMetabase()
        {
            // Moves only when no backup exists yet, so a backup left by an interrupted run is not
            // replaced by a test's file.
            if (File.Exists(Metabase.ConfigFileLocation) && !File.Exists(saved))
                File.Move(Metabase.ConfigFileLocation, saved);
            File.Delete(Metabase.ConfigFileLocation);
        }

        public void Dispose()
        {
            // Deleted first, because File.Move fails when the target exists.
            File.Delete(Metabase.ConfigFileLocation);
            if (File.Exists(saved))
                File.Move(saved, Metabase.ConfigFileLocation);
        }
    }
}
