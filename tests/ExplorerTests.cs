/*
 * Drives the Explorer web pages over HTTP against one service instance that the whole class
 * shares, and checks both the HTML they return and the metabase file they read and write. The
 * ExplorerSite fixture sets the machine's metabase aside and starts CassiniService /run over the
 * Explorer site on a free port. It stops both when the class is done. Each test starts from an
 * empty metabase because the constructor deletes the file. Applications are put in directly
 * through Metabase.Load().RegisterApplication. Postbacks are built by Http.Form from the page last
 * fetched, so each post carries that page's hidden state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CassiniConfiguration;
using Xunit;

namespace Tests
{
    /// <summary>The Explorer site served by the service's /run, over a metabase of its own.</summary>
    public sealed class ExplorerSite : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the metabase is set aside before the
        /// service starts.
        /// </summary>
        private readonly CleanMetabase metabase = new CleanMetabase();
        private readonly MonoProgram service;
        public readonly string Url;

        public ExplorerSite()
        {
            int port = Repo.FreePort();
            Url = "http://localhost:" + port + "/";
            // No wait for startup is needed here, since Http.Send retries while the server is not
            // yet listening.
            service = MonoProgram.Service("/run " + Repo.Site + " Default.aspx " + port + " nobrowser");
        }

        public void Dispose()
        {
            // The service is stopped first, so the saved metabase is only moved back once nothing
            // is serving over this class's one.
            service.Dispose();
            metabase.Dispose();
        }
    }

    public class ExplorerTests : IClassFixture<ExplorerSite>
    {
        private readonly string url;

        public ExplorerTests(ExplorerSite site)
        {
            url = site.Url;
            // Runs before each test, so every test begins with no metabase file, whatever the
            // previous test registered.
            File.Delete(Metabase.ConfigFileLocation);
        }

        /// <summary>
        /// Registers with a fresh id and the description "About it". Because replace is false, a
        /// taken id would be refused. The tests use the returned entry's Port as the application's
        /// port.
        /// </summary>
        private static ApplicationEntry Register(string folder, int port = 0, string name = "")
        {
            ApplicationEntry entry = new ApplicationEntry(Guid.NewGuid(), name, "About it", port, folder, string.Empty, true);
            Metabase.Load().RegisterApplication(entry, false);
            return entry;
        }

        private static string Field(string page, string id)
        {
            // Matches an input whose value attribute comes before its name attribute, and gives ""
            // when none matches, since a failed Match has empty groups. For example,
            // value="Before" ... name="nameTextBox" gives Before.
            return Regex.Match(page, "value=\"([^\"]*)\"[^>]*name=\"" + id + "\"").Groups[1].Value;
        }

        [Fact]
        public void ListShowsTheApplicationsButNotTheExplorer()
        {
            // The Explorer's own entry under its fixed id, registered with replace true; the list
            // page must leave it out.
            Metabase.Load().RegisterApplication(new ApplicationEntry(Metabase.cassiniConfirationAppID, "The Explorer", "", 7756, Repo.Site, "", true), true);
            string folder = Repo.NewFolder();
            // A deep path, so the path shown in the list has to be shortened with "..." while
            // keeping its last segment.
            string deep = Path.Combine(folder, "a folder with a rather long name", "app");
            Directory.CreateDirectory(deep);
            ApplicationEntry app = Register(deep);

            string page = Http.Send(url).Body;
            Assert.DoesNotContain("The Explorer", page);
            Assert.Contains(">app</a>", page);
            Assert.Contains("GoToApplication.aspx?" + app.ApplicationID, page);
            Assert.Contains("ApplicationDetails.aspx?AppID=" + app.ApplicationID, page);
            Assert.Contains("App Description: About it", page);
            Assert.Contains("<td>" + app.Port + "</td>", page);
            Assert.Contains("Not Running", page);
            // Takes the first table cell that starts with '/', which is the shown path.
            string shown = Regex.Match(page, "<td>(/[^<]*)</td>").Groups[1].Value;
            Assert.True(shown.Length < 40 && shown.Contains("...") && shown.EndsWith("/app"), shown);
        }

        [Fact]
        public void EmptyListGoesToApplicationDetails()
        {
            Response response = Http.Send(url);
            // With no applications, the list page redirects straight to the details page instead
            // of rendering a list.
            Assert.Equal(302, response.Status);
            Assert.Contains("ApplicationDetails.aspx", response.Location);
        }

        [Fact]
        public void UnregisterFromTheList()
        {
            ApplicationEntry kept = Register(Repo.NewFolder(), 0, "Kept");
            // The apostrophe and tag check two escapes: HTML encoding in the link text and
            // JavaScript escaping near the button.
            ApplicationEntry removed = Register(Repo.NewFolder(), 0, "Removed's <b>");
            string page = Http.Send(url).Body;
            Assert.Contains(">Removed&#39;s &lt;b&gt;</a>", page);
            string button = Regex.Match(page, "name=\"([^\"]+)\"[^>]*unregister Removed\\\\u0027s \\\\u003cb\\\\u003e application").Groups[1].Value;
            // An image button posts a click as name.x and name.y, so both are sent along with the
            // page's hidden fields.
            page = Http.Send(url + "Default.aspx", Http.Form(page, button + ".x", "1", button + ".y", "1")).Body;
            Assert.Null(Metabase.Load().FindApplication(removed.ApplicationID));
            Assert.NotNull(Metabase.Load().FindApplication(kept.ApplicationID));
            Assert.DoesNotContain("Removed&#39;s", page);
            Assert.Contains(">Kept<", page);
        }

        [Fact]
        public void StatusComesFromTheAjaxMethod()
        {
            ApplicationEntry app = Register(Repo.NewFolder());
            // The page links a generated AjaxPro proxy script, and the same path also answers
            // method calls.
            string proxy = Regex.Match(Http.Send(url).Body, "<script src=\"(/ajaxpro/[^\"]+)\"").Groups[1].Value;
            Assert.Contains("GetAppsStatus", Http.Send(url + proxy.TrimStart('/')).Body);
            Dictionary<string, string> noArguments = new Dictionary<string, string>();
            // An empty form posted with the X-AjaxPro-Method header calls GetAppsStatus, which
            // answers with one JSON object per application.
            string status = Http.Send(url + proxy.TrimStart('/'), noArguments, "X-AjaxPro-Method: GetAppsStatus").Body;
            Assert.Equal("[{\"appID\":\"" + app.ApplicationID + "\",\"isRunning\":false}]", status);

            // The status turns to running as soon as something listens on the application's port,
            // with no real server behind it.
            TcpListener listener = new TcpListener(IPAddress.Any, app.Port);
            listener.Start();
            try
            {
                status = Http.Send(url + proxy.TrimStart('/'), noArguments, "X-AjaxPro-Method: GetAppsStatus").Body;
                Assert.Contains("\"isRunning\":true", status);
            }
            finally
            {
                // Stopped in finally, so the port is released even when the assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void AddAnApplicationWithAGeneratedIdAndAnAutomaticPort()
        {
            string page = Http.Send(url + "ApplicationDetails.aspx").Body;
            // A new application defaults to CLR 4.0 and offers the file picker.
            Assert.Contains("<option selected=\"selected\" value=\"4.0\">", page);
            Assert.Contains("id=\"filePick\"", page);
            // The generate button, posted with the automatic-port radio chosen, fills appIdTextBox
            // with a new id; new Guid throws if the field is empty or malformed.
            page = Http.Send(url + "ApplicationDetails.aspx", Http.Form(page, "generateGuidImageButton.x", "1", "generateGuidImageButton.y", "1", "PortGroup", "ephemeralPortRadioButton")).Body;
            Guid id = new Guid(Field(page, "appIdTextBox"));

            // Name and value pairs. Index 5 holds the physical path, left empty at first to get
            // the required-path message.
            string[] fields = { "appIdTextBox", id.ToString(), "nameTextBox", "Added", "physicalPathTextBox", "", "PortGroup", "ephemeralPortRadioButton",
                "clrVersionDropDownList", "4.0", "keepRunningCheckBox", "on", "submitImageButton.x", "1", "submitImageButton.y", "1" };
            Response refused = Http.Send(url + "ApplicationDetails.aspx", Http.Form(page, fields));
            Assert.Contains("The physical path is required.", refused.Body);
            // A refused post must store nothing.
            Assert.Empty(Metabase.Load().Applications);

            fields[5] = Repo.NewFolder();
            Response added = Http.Send(url + "ApplicationDetails.aspx", Http.Form(page, fields));
            // Success answers with a redirect rather than a page.
            Assert.Equal(302, added.Status);
            ApplicationEntry app = Metabase.Load().FindApplication(id);
            Assert.Equal("Added", app.Name);
            // Choosing an automatic port must still store a real port.
            Assert.NotEqual(0, app.Port);
            Assert.True(app.KeepRunning);
        }

        [Fact]
        public void EditAnApplicationAndRefuseATakenPort()
        {
            ApplicationEntry other = Register(Repo.NewFolder());
            ApplicationEntry app = Register(Repo.NewFolder(), 0, "Before");
            string page = Http.Send(url + "ApplicationDetails.aspx?AppID=" + app.ApplicationID).Body;
            Assert.Equal("Before", Field(page, "nameTextBox"));
            Assert.Equal(app.PhysicalPath, Field(page, "physicalPathTextBox"));

            // Index 9 holds the port, first set to the other application's port so it is refused.
            string[] fields = { "appIdTextBox", Field(page, "appIdTextBox"), "nameTextBox", "After", "physicalPathTextBox", app.PhysicalPath,
                "PortGroup", "explicityPortRadioButton", "portTextBox", other.Port.ToString(), "clrVersionDropDownList", "4.0",
                "submitImageButton.x", "1", "submitImageButton.y", "1" };
            Assert.Contains("The port is in use.", Http.Send(url + "ApplicationDetails.aspx?AppID=" + app.ApplicationID, Http.Form(page, fields)).Body);

            int port = Repo.FreePort();
            fields[9] = port.ToString();
            Assert.Equal(302, Http.Send(url + "ApplicationDetails.aspx?AppID=" + app.ApplicationID, Http.Form(page, fields)).Status);
            ApplicationEntry edited = Metabase.Load().FindApplication(app.ApplicationID);
            Assert.Equal("After", edited.Name);
            Assert.Equal(port, edited.Port);
            // keepRunningCheckBox is left out of the form, as a browser leaves out an unchecked
            // box, so KeepRunning turns false.
            Assert.False(edited.KeepRunning);
        }

        [Fact]
        public void GoToApplicationRedirectsToItsPort()
        {
            ApplicationEntry app = Register(Repo.NewFolder());
            Response response = Http.Send(url + "GoToApplication.aspx?" + app.ApplicationID);
            Assert.Equal(302, response.Status);
            Assert.EndsWith(":" + app.Port + "/", response.Location);
            // An unknown id gets an ordinary page instead of a redirect.
            Assert.Equal(200, Http.Send(url + "GoToApplication.aspx?" + Guid.NewGuid()).Status);
        }
    }
}
