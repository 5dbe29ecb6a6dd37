/*
 * Runs the bootstrapper's setup.exe under mono and checks, from its console output and exit code,
 * which packages it hands on and in what order. xUnit builds a new instance for each test, so
 * every test gets fresh folders, and the constructor copies the built bootstrapper into one of
 * them before any run.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class BootstrapperTests
    {
        private readonly string folder = Repo.NewFolder();
        private readonly string temp = Repo.NewFolder();

        public BootstrapperTests()
        {
            foreach (string file in Directory.GetFiles(Repo.Bin("001_Bootstrapper")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // Set in this process so the setup.exe started by MonoProgram inherits it, because
            // ProcessStartInfo copies the current environment. The prerequisite packages are
            // expected under this folder, and the folder must be empty again at the end.
            Environment.SetEnvironmentVariable("TEMP", temp);
        }

        private int Setup(string args, out string output)
        {
            using (MonoProgram setup = new MonoProgram(folder, "setup.exe", args))
                return setup.PressEnter(out output);
        }

        [Fact]
        public void InstallsBothPrerequisitesThenTheGivenPackage()
        {
            File.WriteAllText(Path.Combine(folder, "given package.msi"), "");
            string output;
            Assert.Equal(0, Setup("/i \"" + Path.Combine(folder, "given package.msi") + "\"", out output));
            // IndexOf gives -1 for a missing line, so explorer >= 0 together with the strict order
            // also proves that the other two were found, after it.
            int explorer = output.IndexOf("installed \"" + Path.Combine(temp, "Bootstrapper.CassiniExplorerSetup.msi"));
            int server = output.IndexOf("installed \"" + Path.Combine(temp, "Bootstrapper.CassiniServer1Setup.msi"));
            int given = output.IndexOf("given package.msi\".");
            Assert.True(explorer >= 0 && explorer < server && server < given, output);
            // The prerequisite packages placed in TEMP must be gone once setup ends.
            Assert.Empty(Directory.GetFiles(temp));
        }

        [Fact]
        public void FindsThePackageInSetupIniElseTheOnlyOneBesideIt()
        {
            File.WriteAllText(Path.Combine(folder, "first.msi"), "");
            File.WriteAllText(Path.Combine(folder, "second.msi"), "");
            File.WriteAllText(Path.Combine(folder, "Setup.ini"), "[Setup]\nMSIFileName=" + Path.Combine(folder, "second.msi") + "\n");
            string output;
            Assert.Equal(0, Setup("", out output));
            Assert.Contains("second.msi\".", output);

            // With Setup.ini gone and two .msi files beside setup.exe, no single package can be
            // picked.
            File.Delete(Path.Combine(folder, "Setup.ini"));
            // msiexec's 1639 (no package) seen through an 8-bit exit status.
            Assert.Equal(1639 & 0xFF, Setup("", out output));

            // With one .msi left, that one is used without any Setup.ini.
            File.Delete(Path.Combine(folder, "second.msi"));
            Assert.Equal(0, Setup("", out output));
            Assert.Contains("first.msi\".", output);
        }
    }
}
