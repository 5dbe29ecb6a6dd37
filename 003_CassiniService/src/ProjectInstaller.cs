using System;
using System.Collections;
using System.Configuration.Install;
using System.Net;
using System.ServiceProcess;
using Microsoft.Win32;
using WshShell = IWshRuntimeLibrary.WshShellClass;
using System.IO;

namespace CassiniService
{
	/// <summary>
	/// Cassini installer. Uses WshShell COM library, 
	/// so you need to have Microsoft WSH COM library reference in your Windows References list.
	/// </summary>
	[System.ComponentModel.RunInstallerAttribute(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private const string productReleaseMark="GA02";
        private const string productVersionIDPrefix="CWSR";
        private const string IconsRelativePath = "ObnoRel\\Cassini Web Server";
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        internal System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private static readonly string[] shortcuts;
        private static readonly string clrVersion;


        private System.ComponentModel.Container components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
            // Replace the designer placeholders. The service name is the assembly title, and
            // Service1.HasDedicatedVersionOfCassini compares installed service names against that
            // same value.
            serviceInstaller1.DisplayName = AssemblyProduct;
            serviceInstaller1.ServiceName = ServiceName;
        }

        #region Global Vars and Constants
        #region Assembly Attribute Accessors
        //Returns the assembly we are currently running from.
        private static System.Reflection.Assembly ServiceAssembly
        {
            get
            {
                return typeof(ProjectInstaller).Assembly;
            }
        }

        public static string ServiceName
        {
            get
            {
                return AssemblyTitle;
            }
        }


        // Property: Get's the AssemblyTitle attributes value pair
        // which was set in the projects AssemblyInfo.cs file.
        private static string AssemblyTitle
        {
            get
            {
                // Get all Title attributes on this assembly.
                object[] attributes = ServiceAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);

                // Return the value of the first Title attribute.
                return ((System.Reflection.AssemblyTitleAttribute)attributes[0]).Title;
            }
        }


        // Returns the Product Attribute of the Assembly
        private static string AssemblyProduct
        {
            get
            {
                // Get all Product attributes on this assembly.
                object[] attributes = ServiceAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);

                // Return the value of the first Product attribute.
                return ((System.Reflection.AssemblyProductAttribute)attributes[0]).Product;
            }
        }
        #endregion
		#endregion

		#region Methods
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "<Set at runtime to Assembly Product>";
            this.serviceInstaller1.ServiceName = "<Set at runtime to Aseembly Title>";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
        #endregion

        #region File and Icon Folder Paths
        private static string CassiniServerPath
        {
            get
            {
                return typeof(ProjectInstaller).Assembly.Location;
            }
        }
        private static string CassiniServerFolder
        {
            get
            {
                return new FileInfo(CassiniServerPath).DirectoryName;
            }
        }

        /// <summary>
        /// Returns URL mappable path part of the start menu for programs.
        /// </summary>
        public static string StartMenuProgramsPart
        {
            get
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string[] parts = path.Split('\\');
                // Keeps the last two path segments, so "C:\Profile\Start Menu\Programs" gives
                // "Start Menu\Programs". A path with fewer than two segments throws.
                return parts[parts.Length - 2] + "\\" + parts[parts.Length - 1];
            }
        }

        private static string IconFolder
        {
            get
            {
                string icons = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
                // Prefers the all-users profile joined with the Programs-menu tail, so the shortcuts
                // are shared by every user. Without that variable it falls back to the current
                // user's Programs menu.
                if ((icons == null) || (icons.Length == 0))
                    icons = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                else
                    icons = Path.Combine(icons, StartMenuProgramsPart);
                icons = Path.Combine(icons, IconsRelativePath);
                //
                return icons;
            }
        }

        #endregion

        #region ExeFileNameWithoutExtension
        private static string ExeFileNameWithoutExtension
        {
            get
            {
                return typeof(ProjectInstaller).Assembly.GetName().Name;
            }
        }
        #endregion
        #region InstallStateFilePath
        private static string InstallStateFilePath
        {
            get
            {
                return Path.Combine( CassiniServerFolder, ExeFileNameWithoutExtension + ".InstallState");
            }
        }
        #endregion
        #region InstallStateBakFilePath
        private static string InstallStateBakFilePath
        {
            get
            {
                return InstallStateFilePath + ".original";
            }
        }
        #endregion

		#region Constructor and Destructor

		//Constructor
		static ProjectInstaller()
		{
			shortcuts = new string[] { 
				                          "About Cassini Web Server for ASP.NET {0}", 
				                          "Restart Cassini for ASP.NET {0} Service"
			                          };
			// Two-part CLR version, for example "2.0". It is embedded in the shortcut names so
			// installs for different CLR versions get separate shortcuts.
			clrVersion = Environment.Version.ToString(2);
			for (int i = 0; i < shortcuts.Length; i++)
			{
				shortcuts[i] = string.Format(shortcuts[i], clrVersion);
			}
		}

		#endregion
		#region Program Icons

        /// <summary>
        /// Creates and returns full path to a .lnk, Windows shortcut file.
        /// </summary>
        /// <param name="shortcutName">Name of the shortcut, w/o .lnk extension.</param>
        /// <returns>Full path to the shortcut file.</returns>
        private static string GetShortcutPath(string shortcutName)
        {
            return Path.Combine(IconFolder, shortcutName + ".lnk");
        }
        
        /// <summary>
        /// Create a Windows desktop/start menu shortcut.
        /// </summary>
        /// <param name="targetPath">Path to the target file.</param>
        /// <param name="shortcutName">Name of the shortcut file, without .lnk as extension.</param>
        /// <param name="iconLocation">Location of an .ico icon file.</param>
        /// <param name="description">Description of the shortcut file.</param>
		private static void CreateProgramIcon(string targetPath, string shortcutName, string iconLocation, string description)
		{
			string shortcutPath = GetShortcutPath(shortcutName);

			// An existing shortcut is left untouched, so its target, icon and description are
			// never refreshed.
			if( File.Exists( shortcutPath) )
				return;

			//
			// Start Menu/Programs Icons
			//
			WshShell shell = new WshShell();
			IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut) shell.CreateShortcut(shortcutPath);

			link.TargetPath = targetPath;
			link.Description = description;
			link.IconLocation = iconLocation;
			link.Save();
		}
        /// <summary>
        /// Checks whether the program icons already exist in the start menu.
        /// </summary>
        /// <returns>True if shortcuts were previously found. That means not to create them again.</returns>
        private static bool ShortcutsAlreadyThere()
        {
            foreach (string s in shortcuts)
            {
                string expectedShortcutPath = GetShortcutPath(s);
                if (!File.Exists(expectedShortcutPath))
                    return false;
            }
            return true;
        }
        private void CreateShortcuts()
        {
            // Shortcuts are skipped only when all of them exist. If some are missing,
            // CreateProgramIcon still skips the ones that are already present.
            if (ShortcutsAlreadyThere())
                return;
            if (!Directory.Exists(IconFolder))
                Directory.CreateDirectory(IconFolder);
            string target, icon;
            target = Path.Combine(CassiniServerFolder, "AboutCassini.htm");
            icon = Path.Combine(CassiniServerFolder, "Help.ico");
            CreateProgramIcon(target, shortcuts[0], icon, "Read this document about Cassini features.");
            target = Path.Combine(CassiniServerFolder, "RestartCassiniService.bat");
            icon = Path.Combine(CassiniServerFolder, "Cog.ico");
            CreateProgramIcon(target, shortcuts[1], icon, "Restart Cassini ASP.NET Service.");
        }
        private static void CleanupIconFolders()
        {
            DirectoryInfo iconDir = new DirectoryInfo(IconFolder);
            if (iconDir.Exists)
            {
                // Deletes the folder only if it is empty, so any other files placed there are
                // preserved.
                if ((iconDir.GetFiles().Length == 0) && (iconDir.GetDirectories().Length == 0))
                    iconDir.Delete();
            }
            // We go one level up the folder hierarchy and delete it too if it is empty.
            DirectoryInfo parentIconDir = iconDir.Parent;
            if (parentIconDir.Exists)
            {
                if ((parentIconDir.GetFiles().Length == 0) && (parentIconDir.GetDirectories().Length == 0))
                    parentIconDir.Delete();
            }
        }
        private static void RemoveShortcuts()
        {
            foreach (string s in shortcuts)
            {
                string expectedShortcutPath = GetShortcutPath(s);
                if (File.Exists(expectedShortcutPath))
                    File.Delete(expectedShortcutPath);
            }
            CleanupIconFolders();
        }

		#endregion
		#region System Registry updating

        /*
			NOTE [on Ephemeral ports] from a workstation:
             
             Windows 2000 
			    in HKLM\System\CurrentControlSet\Services\Tcpip\Parameters
			    MaxUserPort 5000
			 case 65534

			 Windows 2003
			    All as described here: http://support.microsoft.com/kb/832017
         */
        /// <summary>
        /// Updates connection settings for the current process and system
        /// if the process has enough privileges to do so.
        /// </summary>
        private static void UpdateTcpSettings()
        {
			// Opening for write needs administrative rights. If the key is absent, nothing
			// changes.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", true))
			{
				if (key == null)
					return;

				// Only the stock default is replaced, so a value an administrator already tuned is
				// kept. A missing value counts as the default and gets written. The cast throws if
				// the value is not a DWORD.
				int value = (int) key.GetValue("TcpTimedWaitDelay", 240);
				if (value == 240)
				{
					key.SetValue ("TcpTimedWaitDelay", 30);
				}

				// Same rule as above: an unset value or the default 5000 is raised to 65534.
				value = (int) key.GetValue("MaxUserPort", 5000);
				if (value == 5000)
				{
					key.SetValue("MaxUserPort", 65534);
				}
			}
        }
        private static void CreateAspNetTempFolder()
        {
            // Example: a CLR version of 2.0.50727 yields
            // "%windir%\Microsoft.NET\Framework\v2.0.50727\Temporary ASP.NET Files". Any failure
            // to create the folder is swallowed so the install continues.
            string aspNetTemp = string.Format(@"{0}\Microsoft.NET\Framework\v{1}\Temporary ASP.NET Files", Environment.GetEnvironmentVariable("windir"), Environment.Version.ToString(3));
            try
            {
                if (!Directory.Exists(aspNetTemp))
                    Directory.CreateDirectory(aspNetTemp);
            }
            catch
            { }
        }
		#endregion

		#region Installer overrides
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                // On reinstall over an existing service, the first InstallState is saved once as
                // ".original", and later reinstalls never overwrite it. Uninstall and Commit
                // restore from this backup.
                if (IsServicePresent())
                {
                    if (File.Exists(InstallStateFilePath))
                    {
                        if (! File.Exists(InstallStateBakFilePath))
                            File.Copy(InstallStateFilePath, InstallStateBakFilePath);
                    }
					// Service already exists: let the service install over the top as if an upgrade.
					Installers.Clear();
                }

				base.Install(stateSaver);

				UpdateTcpSettings();

				CreateAspNetTempFolder();

				CreateShortcuts();
            }
            catch (Exception e)
            {
				// Wraps any failure so the installer reports where it happened. Throwing here
				// makes the install roll back.
				throw new ApplicationException("Service Install():\r\n" + e.ToString(), e);
			}
        }

		private bool IsServicePresent()
		{
			foreach ( ServiceController controller in ServiceController.GetServices() )
			{
				// Uses the runtime service name, which is the assembly title.
				if ( controller.ServiceName == serviceInstaller1.ServiceName )
					return true;
			}
			return false;
		}
        
        private static void TouchMetabaseFile()
        {
            // Updating the write time makes running services see the metabase as changed, so they
            // reload their applications.
            string metabasePath = CassiniConfiguration.Metabase.ConfigFileLocation;
            FileInfo configFileInfo = new FileInfo(metabasePath);
            configFileInfo.LastWriteTime = DateTime.Now;
        }

        #region "Broadcasting install statistics"

        /// <summary>
        /// Install statistics monitoring only.
        /// </summary>
        private static string ProductVersionPrefix
        {
            get
            {
                // Example: "CWSR" + "2" (CLR major version) + "GA02" gives "CWSR2GA02", with "Inc"
                // or "Dec" appended by BCastArrival.
                return productVersionIDPrefix + Environment.Version.ToString(1) + productReleaseMark;
            }
        }
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);
        /// <summary>
        /// Install statistics monitoring only.
        /// </summary>
        /// <returns>True if connected to activate browser, 
        /// thus avoiding user dialup promt if set to.</returns>
        private static bool IsConnected()
        {
            int desc;
            // Checking the connection first avoids triggering a dial-up prompt.
            return InternetGetConnectedState(out desc, 0);
        }
        /// <summary>
        /// Install statistics monitoring only.
        /// </summary>
        private static void BCastArrival(bool dec)
        {
            if (!IsConnected())
                return;
            //
            string suffix = dec ? "Dec" : "Inc";
            string versionAndState = ProductVersionPrefix + suffix;
            string urlStr = "http://crm.example/crm.aspx?" + versionAndState;
            // Runs on the calling thread, so the installer waits up to the 5 s request timeout.
            AsyncBCastArrival(urlStr);
        }
        /// <summary>
        /// Install statistics monitoring only.
        /// </summary>
        /// <param name="state"></param>
        private static void AsyncBCastArrival(object state)
        {
            if (!IsConnected())
                return;
            try
            {
                string urlStr = (string)state;
                // Every error is swallowed, so a failed request never affects install or
                // uninstall.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlStr);
                request.KeepAlive = false;
                request.Timeout = 5000;     // 5s
                request.Headers.Add("X-Privacy-ObnoRel", "No private, personal or system configuration information sent.");
                WebResponse response = request.GetResponse();
                if (response != null)
                    response.Close();
                request.Abort();
            }
            catch
            {
            }
        }
        #endregion

        private ServiceControllerStatus ServiceStatus
        {
            get
            {
                // Each call builds a new controller and so reads the current status.
                using (ServiceController controller = new ServiceController(serviceInstaller1.ServiceName))
                    return controller.Status;
            }
        }
        private void StartService()
        {
            using (ServiceController controller = new ServiceController(serviceInstaller1.ServiceName))
                controller.Start();
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
			// Restores the pre-upgrade InstallState before base.Uninstall, so the uninstall works
			// from the state saved by the first install.
			if (File.Exists(InstallStateBakFilePath))
			{
				if ( File.Exists(InstallStateFilePath) )
					File.Delete( InstallStateFilePath );

				File.Move(InstallStateBakFilePath, InstallStateFilePath);
			}

            base.Uninstall(savedState);

            RemoveShortcuts();

			// Runs after the service and shortcuts are removed, and never throws.
			BCastArrival(true);

            TouchMetabaseFile();
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
			try
			{
				base.Commit(savedState);

				BCastArrival(false);

				// If an upgrade rewrote InstallState (detected by a different length), the
				// original is copied back. The backup file is kept so Uninstall can use it.
				FileInfo curFileInfo = new FileInfo(InstallStateFilePath);
				FileInfo backFileInfo = new FileInfo(InstallStateBakFilePath);
				if ((curFileInfo.Exists) && (backFileInfo.Exists))
				{
					if (curFileInfo.Length != backFileInfo.Length)
					{
						File.Delete(InstallStateFilePath);
						File.Copy(InstallStateBakFilePath, InstallStateFilePath);
					}
				}

				TouchMetabaseFile();

				// Starts the service only if it is neither running nor already starting. The
				// status is read twice, from two separate controllers.
				if (ServiceStatus != ServiceControllerStatus.Running && ServiceStatus != ServiceControllerStatus.StartPending)
					StartService();
			}
            catch (Exception e)
            {
                throw new ApplicationException("Service Commit():\r\n" + e.ToString(), e);
			}
        }
		#endregion
    }
}
