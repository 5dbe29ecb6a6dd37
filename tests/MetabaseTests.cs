/*
 * Exercises Metabase directly against the file at Metabase.ConfigFileLocation. It covers duplicate
 * ids, whether a port can be used, and the event raised when the file changes. Each Metabase.Load
 * reads the file again, so tests load anew after every write to see what was stored. The
 * CleanMetabase fixture sets the machine's file aside, and the constructor deletes the file before
 * each test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CassiniConfiguration;
using Xunit;

namespace Tests
{
    public class MetabaseTests : IClassFixture<CleanMetabase>
    {
        public MetabaseTests()
        {
            File.Delete(Metabase.ConfigFileLocation);
        }

        [Fact]
        public void RegisteringAnIdAgainReplacesOnlyWhenAsked()
        {
            Guid id = Guid.NewGuid();
            Metabase.Load().RegisterApplication(new ApplicationEntry(id, "First", "", 0, "/tmp", "", true), false);
            Metabase.Load().RegisterApplication(new ApplicationEntry(Guid.NewGuid(), "Other", "", 0, "/tmp", "", true), false);
            // A taken id with replace false throws ApplicationException.
            Assert.Throws<ApplicationException>(() => Metabase.Load().RegisterApplication(new ApplicationEntry(id, "Second", "", 0, "/tmp", "", true), false));
            // With replace true the new entry takes the old one's place: the count stays 2 and the
            // replaced entry stays first.
            Metabase.Load().RegisterApplication(new ApplicationEntry(id, "Second", "", 0, "/tmp", "", true), true);
            Metabase metabase = Metabase.Load();
            Assert.Equal(2, metabase.Applications.Length);
            Assert.Equal("Second", metabase.Applications[0].Name);
        }

        [Fact]
        public void APortIsUsableWhenNoApplicationHoldsItAndNothingListens()
        {
            ApplicationEntry app = new ApplicationEntry(Guid.NewGuid(), "", "", 0, "/tmp", "", true);
            Metabase.Load().RegisterApplication(app, false);
            Metabase metabase = Metabase.Load();
            // A registered application's port counts as taken even with nothing listening on it.
            Assert.False(metabase.CanUsePort(app.Port));

            TcpListener listener = new TcpListener(IPAddress.Loopback, metabase.FindFreeTcpPort());
            listener.Start();
            // The port is read back from the bound endpoint.
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            // Taken while something listens on it, usable again once that stops.
            Assert.False(metabase.CanUsePort(port));
            listener.Stop();
            Assert.True(metabase.CanUsePort(port));
        }

        [Fact]
        public void ATouchedFileRaisesTheUpdateWithTheLoadedMetabase()
        {
            Metabase.Load().RegisterApplication(new ApplicationEntry(Guid.NewGuid(), "Touched", "", 0, "/tmp", "", true), false);
            Metabase received = null;
            ManualResetEvent raised = new ManualResetEvent(false);
            // The event may arrive later, so the handler signals and the test waits up to 10
            // seconds.
            Metabase.MetabaseUpdatedHandler handler = delegate(Metabase m) { received = m; raised.Set(); };
            Metabase.MeatabaseFileUpdated += handler;
            try
            {
                // Changing only the write time is enough; the handler gets a metabase loaded from
                // the file.
                File.SetLastWriteTime(Metabase.ConfigFileLocation, DateTime.Now);
                Assert.True(raised.WaitOne(10000));
                Assert.Equal("Touched", received.Applications[0].Name);
            }
            finally
            {
                // The event is static, so it is unsubscribed in finally to keep the handler from
                // outliving the test.
                Metabase.MeatabaseFileUpdated -= handler;
            }
        }
    }
}
