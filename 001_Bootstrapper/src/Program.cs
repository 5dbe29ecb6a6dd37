/*
 * Installs an MSI package in three ordered stages, each gating the next: Main ensures Windows
 * Installer 3.1 or later, downloading and running its redistributable if needed, then extracts and
 * installs the embedded prerequisite packages, then runs msiexec on the main package. Each stage
 * runs a child process through Run, which blocks until the process exits and returns its exit
 * code. Downloaded and extracted files go to the folder named by TEMP or TMP and are deleted after
 * use. The main package comes from the command line, from Setup.ini, or from the only .msi file
 * beside the executable, in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Bootstrapper {

    public sealed class Program {

        // Aritfical exit codes returned by setup.exe
        const int alreadyInstalledExitCode = 1638;
        const int newerVersionInstalled = 1603;

        // As of 6/17/2008, the WI Redist site no longer has a dir listing. 
        // It does however contain the direct link for the latest Msi31Redist.exe
        // which explains the odd url below.
        const string msi31Url = "https://go.microsoft.com/fwlink/?LinkId=49256";
        const string msi31RedistLocalFileName = "Msi31Redist.exe";
        const string msi31DlPageUrl = "http://www.microsoft.com/downloads/details.aspx?familyid=889482fc-5f56-4a38-b838-de776fd4138c&displaylang=en";

        /// <summary>
        /// Names of resources embedded in this assembly, installed in array order; each name is
        /// also used as the file name written to the temp folder.
        /// </summary>
        static readonly string[] preRequisites = new string[] { 
            "Bootstrapper.CassiniExplorerSetup.msi",
            "Bootstrapper.CassiniServer1Setup.msi"};

        private Program() {
        }

        public static string MsiDllPath {
            get {
                string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                return Path.Combine(sysDir, "msi.dll");
            }
        }

        public static bool HasMSI() {
            return File.Exists(MsiDllPath);
        }

        /// <summary>
        /// A missing or empty product version is reported as 1.1, which HasMSI31orLater then treats
        /// as too old.
        /// </summary>
        public static Version GetMSIVersion() {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(MsiDllPath);
            if (info.ProductVersion == null || info.ProductVersion.Length == 0) {
                // in case of NT4, workaround silly version info issue.
                return new Version(1, 1);
            } else {
                return new Version(info.ProductVersion);
            }
        }

        /// <summary>
        /// For example, 3.0 and 2.0 give false, while 3.1 and 4.5 give true.
        /// </summary>
        public static bool HasMSI31orLater() {
            if (!HasMSI()) { return false; }
            Version ver = GetMSIVersion();
            if (ver.Major > 3) {
                return true;
            } else if (ver.Major == 3 && ver.Minor >= 1) {
                return true;
            } else {
                return false;
            }
        }

        public static string ExeFolder {
            get {
                FileInfo fi = new FileInfo(typeof(Program).Assembly.Location);
                return fi.DirectoryName;
            }
        }

        /// <summary>
        /// Uses TEMP first and falls back to TMP only when TEMP is unset or empty.
        /// </summary>
        public static string TempFolder {
            get {
                string tmpDir = Environment.GetEnvironmentVariable("TEMP");
                if (tmpDir == null || tmpDir.Length == 0) {
                    tmpDir = Environment.GetEnvironmentVariable("TMP");
                }
                return tmpDir;
            }
        }

        public static string MsiRedistPath {
            get {
                return Path.Combine(TempFolder, msi31RedistLocalFileName);
            }
        }

        /// <summary>
        /// OR-ing in Tls12 adds it while keeping any protocols already enabled; any exception,
        /// including a failed download, yields false.
        /// </summary>
        public static bool DownloadMSI31() {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            WebClient client = new WebClient();
            try {
                client.DownloadFile(msi31Url, MsiRedistPath);
                return File.Exists(MsiRedistPath);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Joins arguments with single spaces and quotes any argument containing a space or tab.
        /// Without '=', IndexOf returns -1, so valueStart is 0 and the whole argument is quoted:
        /// "C:\My Files\a.msi". With '=', only the part after it is quoted: TARGETDIR=C:\Program
        /// Files\X becomes TARGETDIR="C:\Program Files\X".
        /// </summary>
        public static string ConcatArgs(params string[] args) {
            StringBuilder str = new StringBuilder();
            foreach (string arg in args) {
                if (str.Length > 0) {
                    str.Append(' ');
                }
                if (arg.IndexOfAny(new char[] { ' ', '\t' }) < 0) {
                    str.Append(arg);
                } else {
                    // Quoted so msiexec gets it as one argument; a PROPERTY=value quotes its value.
                    int valueStart = arg.IndexOf('=') + 1;
                    str.Append(arg, 0, valueStart).Append('"').Append(arg, valueStart, arg.Length - valueStart).Append('"');
                }
            }
            return str.ToString();
        }

        public static void Start(string exe, string argsFormat, params object[] args) {
            Process.Start(exe, String.Format(argsFormat, args));
        }

        /// <summary>
        /// Blocks until the child exits; argsFormat goes through String.Format, so literal braces
        /// in it must be doubled.
        /// </summary>
        public static int Run(string exe, string argsFormat, params object[] args) {
            Process proc = Process.Start(exe, String.Format(argsFormat, args));
            proc.WaitForExit();
            return proc.ExitCode;
        }

        public static bool InstallMsi31() {
            int res = Run(MsiRedistPath, "/passive");
            return res == 0;
        }

        /// <summary>
        /// The redistributable is deleted only after a successful download, whether or not its
        /// install succeeded.
        /// </summary>
        public static bool EnsureMSI31() {
            if (HasMSI31orLater()) { return true; }
            if (DownloadMSI31()) {
                bool installed = InstallMsi31();
                File.Delete(MsiRedistPath);
                return installed;
            } else {
                return false;
            }
        }

        public static string GetPreReqPath(string manifest) {
            return Path.Combine(TempFolder, manifest);
        }

        // Extracts "manifest" from our assembly to the temp folder
        public static string ExtractPrerequisite(string manifest) {
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream(manifest)) {

                byte[] bytes = new byte[stream.Length];
                int totalLen = stream.Read(bytes, 0, (int)stream.Length);
                string file = GetPreReqPath(manifest);

                using (FileStream writeStream = File.Create(file)) {
                    writeStream.Write(bytes, 0, totalLen);
                }

                return file;
            }

        }

        public static string MsiExecPath {
            get {
                string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                return Path.Combine(sysDir, "msiexec.exe");
            }
        }

        /// <summary>
        /// Besides 0, the two setup exit codes declared above also count as success, so an already
        /// present prerequisite does not stop installation. The raw code is returned through
        /// exitCode for the failure message.
        /// </summary>
        public static bool RunPreReq(string msiPath, out int exitCode) {
            string args = String.Format("/passive /i \"{0}\"", msiPath);            
            exitCode = Run(MsiExecPath, args);

            // deletion is slightly racy, so don't bother catching exceptions here
            // from IO (we'll just rely on windows temp cleanup)
            File.Delete(msiPath);
            return exitCode == 0 || exitCode == alreadyInstalledExitCode || exitCode == newerVersionInstalled;
        }

        /// <summary>
        /// Returns the value of the first line of the form MSIFileName=value; a line with more than
        /// one '=' splits into more than two parts and is skipped. Returns an empty string when the
        /// file or key is absent.
        /// </summary>
        public static string GetMSIFromINI() {
            string settingsFile = Path.Combine(ExeFolder, "Setup.ini");
            
            if (File.Exists(settingsFile)) {
                using (StreamReader reader = new StreamReader(settingsFile)) {
                    while (reader.Peek() >= 0) {
                        string curLine = reader.ReadLine();
                        string[] parts = curLine.Split('=');
                        if (parts.Length == 2 && parts[0] == "MSIFileName") {
                            return parts[1];
                        }
                    }
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Zero or several .msi files give an empty string, so the caller never picks one at
        /// random.
        /// </summary>
        public static string FindSingleMsi() {
            DirectoryInfo dir = new DirectoryInfo(ExeFolder);
            FileInfo[] msis = dir.GetFiles("*.msi");
            if (msis == null || msis.Length != 1) {
                return String.Empty;
            } else {
                return msis[0].FullName;
            }
        }

        /// <summary>
        /// Command-line arguments replace the Setup.ini and folder lookups entirely.
        /// </summary>
        public static int Install(string[] cmdLineArgs) {
            string exeArg = String.Empty;
            if (cmdLineArgs.Length > 0) {
                exeArg = ConcatArgs(cmdLineArgs);
            } else {
                string msiPath = GetMSIFromINI();
                if (msiPath.Length == 0) {
                    msiPath = FindSingleMsi();
                }
                if (msiPath.Length != 0) {
                    exeArg = String.Format("/i \"{0}\"", msiPath);
                }
            }

            // Passing exeArg through "{0}" keeps braces in paths or arguments from being read as
            // format items; an empty exeArg starts msiexec with no arguments.
            return Run(MsiExecPath, "{0}", exeArg);
        }

        public static string ErrorPath {
            get {
                return Path.Combine(TempFolder, "ErrorLog.txt");
            }
        }

        /// <summary>
        /// Stops at the first prerequisite that fails, so later ones are never extracted.
        /// Exceptions are written to ErrorLog.txt, replacing earlier contents, and reported by
        /// message box.
        /// </summary>
        public static bool InstallPrerequisites() {
            try {
                foreach (string manifest in preRequisites) {
                    string path = ExtractPrerequisite(manifest);
                    int exitCode;
                    if (!RunPreReq(path, out exitCode)) {
                        string errMsg = String.Format("Failed to install prerequisite \"{0}\". Installer exit code: {1}.",
                            manifest, exitCode);

                        MessageBox.Show(errMsg, "Prerequisites Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return false;
                    }

                }

                return true;

            } catch (Exception ex) {
                string text = ex.ToString();
                using (StreamWriter writer = new StreamWriter(ErrorPath)) {
                    writer.Write(text); 
                }

                string errMsg2 = String.Format("Failed to install required prerequisites.\nPlease refer to \"{0}\" file for details.",
                    ErrorPath);

                MessageBox.Show(errMsg2, "Prerequisites Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }            
        }

        [STAThread]
        static void Main(params string[] args) {
            // Process exit code is 1 when the installer update is unavailable, 2 when a
            // prerequisite fails, and otherwise the exit code of the main msiexec run.
            if (!EnsureMSI31()) {
                MessageBox.Show("Windows Installer 3.1 is required to continue installation.\nPlease install Windows Installer 3.1 or later and restart the installaation.",
                    "System Update Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The download page address is passed to Process.Start as the file to open, with
                // empty arguments.
                Start(msi31DlPageUrl, "");
                Environment.ExitCode = 1;
                return;
            } else if (!InstallPrerequisites()) {
                Environment.ExitCode = 2;
                return;
            }

            Environment.ExitCode = Install(args);
        }


    }

}
