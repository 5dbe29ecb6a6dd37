/*
 * Runs CassiniService.exe under mono with /run, /register, /unregister, /debug and help, checking
 * pages, console output, exit codes and the metabase file. /run serves one folder on a given port
 * until a line arrives on standard input. /debug serves every registered application and follows
 * metabase changes. /register and /unregister edit the metabase and exit. Each MonoProgram is
 * disposed when its using block ends, which kills it if the test has not ended it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CassiniConfiguration;
using Xunit;

namespace Tests
{
    public class ServiceTests : IClassFixture<CleanMetabase>
    {
        [Fact]
        public void RunServesPagesPostbacksAndFilesUntilEnter()
        {
            string app = Repo.NewApp();
            int port = Repo.FreePort();
            string url = "http://localhost:" + port + "/";
            using (MonoProgram run = MonoProgram.Service("/run " + app + " Page.aspx " + port + " nobrowser"))
            {
                // Page.aspx was given as the default document, so the root URL serves it, query
                // string included.
                Response page = Http.Send(url + "?q=query");
                Assert.Contains("Page of query", page.Body);
                // The postback carries the page's hidden state and the box's text, which must come
                // back in the box.
                Response postback = Http.Send(url + "Page.aspx", Http.Form(page.Body, "t", "kept value"));
                Assert.Contains("value=\"kept value\"", postback.Body);
                Assert.Equal("static file", Http.Send(url + "static.txt").Body);
                Assert.Contains("Default at /Default.aspx", Http.Send(url + "Default.aspx").Body);

                string output;
                // A second /run on the same port fails with a socket exception and a nonzero exit,
                // while the first keeps serving.
                Assert.NotEqual(0, MonoProgram.RunService("/run " + app + " Page.aspx " + port + " nobrowser", out output));
                Assert.Contains("SocketException", output);

                // Enter ends /run with exit code 0, and afterwards nothing holds the port.
                Assert.Equal(0, run.PressEnter(out output));
                Assert.Contains("at port " + port, output);
            }
            Assert.True(Metabase.IsPortFree(port));
        }

        [Fact]
        public void ARequestInFlightWhenTheServerStopsGetsItsWholeResponse()
        {
            string started = Path.Combine(Repo.NewFolder(), "started");
            // The page writes the file named in its query string as it starts, then sleeps 4
            // seconds, so the test knows the request is in progress before stopping the server.
            string app = Repo.NewFolder("Slow.aspx", "<%@ Page Language=\"C#\" %><% System.IO.File.WriteAllText(Request.QueryString[\"started\"], \"\"); System.Threading.Thread.Sleep(4000); %>Slept to the end");
            int port = Repo.FreePort();
            using (MonoProgram run = MonoProgram.Service("/run " + app + " Slow.aspx " + port + " nobrowser"))
            {
                Task<Response> slow = Task.Run(() => Http.Send("http://localhost:" + port + "/Slow.aspx?started=" + started));
                // Waits up to 60 seconds for the page to start.
                for (int i = 0; i < 600 && !File.Exists(started); i++)
                    Thread.Sleep(100);
                // Input is left open, so only this line starts the stop while the request is still
                // running.
                run.Process.StandardInput.WriteLine();
                // The port must be released within about 2 seconds, well before the slow request
                // ends.
                for (int i = 0; i < 20 && !Metabase.IsPortFree(port); i++)
                    Thread.Sleep(100);
                Assert.True(Metabase.IsPortFree(port));
                Assert.False(slow.IsCompleted);
                // Result blocks until the request finishes, and the whole body must still arrive.
                Assert.Equal("Slept to the end", slow.Result.Body);
                Assert.True(run.Process.WaitForExit(60000));
            }
        }

        [Fact]
        public void RegisterStoresTheApplicationAndUnregisterRemovesIt()
        {
            string app = Repo.NewApp();
            Guid id = Guid.NewGuid();
            string output;
            // Arguments are folder, id, default document, port (0 picks one) and a flag; the
            // printed id is upper case.
            Assert.Equal(0, MonoProgram.RunService("/register " + app + " " + id + " Page.aspx 0 /DontKeepRunning", out output));
            ApplicationEntry entry = Metabase.Load().FindApplication(id);
            Assert.Contains("registered with ID " + id.ToString().ToUpper() + " at port " + entry.Port, output);
            Assert.NotEqual(0, entry.Port);
            Assert.False(entry.KeepRunning);
            Assert.Equal("Page.aspx", entry.DefaultDocument);

            // With only a folder, registration succeeds and the message names the folder's last
            // part.
            Assert.Equal(0, MonoProgram.RunService("/register " + app, out output));
            Assert.Contains("\"" + Path.GetFileName(app) + "\" has been registered", output);

            Assert.Equal(0, MonoProgram.RunService("/unregister " + id, out output));
            Assert.Null(Metabase.Load().FindApplication(id));
            // Unregistering an id that is already gone exits with 1.
            Assert.Equal(1, MonoProgram.RunService("/unregister " + id, out output));
            Assert.Contains("is not registered", output);
        }

        [Fact]
        public void RegisterRefusesAMissingFolderOrDocument()
        {
            string output;
            Assert.Equal(1, MonoProgram.RunService("/register /no/such/folder", out output));
            Assert.Contains("does not exist", output);
            // A default document missing from the folder is refused as well.
            Assert.Equal(1, MonoProgram.RunService("/register " + Repo.NewApp() + " " + Guid.NewGuid() + " Missing.aspx", out output));
            Assert.Contains("Missing.aspx\" does not exist", output);
        }

        [Fact]
        public void HelpAndTooFewArgumentsPrintUsage()
        {
            string output;
            // Only the usage text is checked, not the exit code.
            MonoProgram.RunService("/?", out output);
            Assert.Contains("Usage:", output);
            MonoProgram.RunService("/unregister", out output);
            Assert.Contains("Usage:", output);
        }

        [Fact]
        public void DebugServesEveryApplicationAndFollowsTheMetabase()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            int firstPort = Repo.FreePort();
            string output;
            // The first application gets a chosen free port; the second gets an automatic one,
            // read back from the metabase.
            MonoProgram.RunService("/register " + Repo.NewApp() + " " + first + " Page.aspx " + firstPort, out output);
            MonoProgram.RunService("/register " + Repo.NewApp() + " " + second, out output);
            int secondPort = Metabase.Load().FindApplication(second).Port;
            using (MonoProgram service = MonoProgram.Service("/debug"))
            {
                Assert.Contains("Page of", Http.Send("http://localhost:" + firstPort + "/").Body);
                Assert.Contains("Default at /Default.aspx", Http.Send("http://localhost:" + secondPort + "/").Body);

                // The separate /unregister process only changes the file, so /debug must notice it
                // and stop that site within about 10 seconds while the other one keeps answering.
                MonoProgram.RunService("/unregister " + first, out output);
                for (int i = 0; i < 100 && !Http.Refused(firstPort); i++)
                    Thread.Sleep(100);
                Assert.True(Http.Refused(firstPort));
                Assert.Contains("Default at /Default.aspx", Http.Send("http://localhost:" + secondPort + "/").Body);

                // The output goes in the message so that a failure shows what the service printed.
                Assert.True(service.PressEnter(out output) == 0, output);
            }
            // Once /debug has exited, nothing holds the second port.
            Assert.True(Metabase.IsPortFree(secondPort));
        }
    }
}
