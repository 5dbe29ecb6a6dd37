/*
 * Runs mono's installutil on the Explorer assembly from a scratch working folder and checks what
 * installation leaves behind. That means the Explorer's metabase entry, the Application event log
 * settings in the registry and three shortcut files. It then calls the installer's Uninstall
 * in-process and checks that the shortcut folder is gone. The CleanMetabase fixture keeps the
 * machine's metabase out of the way.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using CassiniConfiguration;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class InstallerTests : IClassFixture<CleanMetabase>
    {
        private const string eventLogKey = @"SYSTEM\CurrentControlSet\Services\Eventlog\Application";

        [Fact]
        public void InstallRegistersTheExplorerAndItsShortcutsAndUninstallRemovesThem()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(eventLogKey))
            {
                // Set beforehand so that the install's change to both values can be seen.
                key.SetValue("Retention", -1);
                key.SetValue("MaxSize", 512 * 1024);
            }
            string folder = Repo.NewFolder();
            // installutil takes a leading '/' for an option, so the assembly is named relative to the folder.
            string relative = string.Concat(Enumerable.Repeat("../", folder.Count(c => c == '/'))) + Path.Combine(Repo.Site, "bin", "CassiniExplorer.dll").TrimStart('/');
            string output;
            using (MonoProgram installutil = new MonoProgram("/usr/lib/mono/4.5", "installutil.exe", relative, folder))
                Assert.Equal(0, installutil.PressEnter(out output));

            ApplicationEntry explorer = Metabase.Load().FindApplication(Metabase.cassiniConfirationAppID);
            Assert.Equal(7756, explorer.Port);
            Assert.Equal(Repo.Site, explorer.PhysicalPath);
            Assert.Equal("4.0", explorer.FrameworkVersion);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(eventLogKey))
            {
                Assert.Equal(0, key.GetValue("Retention"));
                Assert.Equal(16 * 1024 * 1024, key.GetValue("MaxSize"));
            }
            // Shortcuts are expected inside the working folder given to installutil.
            string icons = Path.Combine(folder, @"ObnoRel\Cassini Web Server");
            Assert.Equal(3, Directory.GetFiles(icons, "*.lnk").Length);
            string start = Path.Combine(Repo.Site, "LocalStart.htm");
            // Shortcut files here hold text lines, so the Explorer shortcut is checked for a
            // TargetPath line naming LocalStart.htm in the site.
            Assert.Contains("TargetPath=" + start, File.ReadAllText(Path.Combine(icons, "Cassini Web Server Explorer.lnk")));
            Assert.True(File.Exists(start));

            string current = Environment.CurrentDirectory;
            // The in-process Uninstall runs with the install's working folder as current
            // directory; finally restores it so later tests are unaffected.
            Environment.CurrentDirectory = folder;
            try
            {
                new CassiniExplorer.Installer().Uninstall(new Hashtable());
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
            Assert.False(Directory.Exists(icons));
        }
    }
}
