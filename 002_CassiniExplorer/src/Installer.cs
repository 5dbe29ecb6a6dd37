/*
 * Sets up the explorer during install and undoes part of that on uninstall. Install first lets the
 * Application event log overwrite old entries and grow to at least 16 MB. It then registers the
 * explorer as a web app with the Cassini metabase and adds Start menu shortcuts. Uninstall removes
 * those shortcuts, any icon folders left empty and the explorer's InstallState file. Paths are
 * built from the assembly's location: the app root is the parent of the folder that holds the
 * assembly. Any install failure is rethrown as one ApplicationException that carries the full text
 * of the original exception.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using Microsoft.Win32;

using CassiniConfiguration;

namespace CassiniExplorer
{
	/// <summary>
	/// Setup custom action for CassiniExplorer app. Actually registers the Explorer app with Cassini Configuration API.
	/// </summary>
	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Installer()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary>
		/// CreateShortcuts picks these by index 0, 1 and 2, so their order must match the targets
		/// it uses; ShortcutsAlreadyThere and RemoveShortcuts loop over all of them.
		/// </summary>
		static readonly string [] shortcuts = { "Cassini Web Server Explorer", "User License Agreement", "Configuration API Guide"};

		const string IconsRelativePath = @"ObnoRel\Cassini Web Server";

		const int CassiniExplorerPort = 7756;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary>
		/// The assembly sits in bin, so for C:\X\bin\CassiniExplorer.dll this returns C:\X.
		/// </summary>
		public static string PhysicalLocation { get { return new FileInfo(typeof(CassiniExplorer.Installer).Assembly.Location).Directory.Parent.FullName; } }

		/// <summary>
		/// Create/update the registration of Cassini Explorer itself in the configuration of Cassini Server
		/// </summary>
		private void  RegisterCassiniConfigApp()
		{
			// Uses the fixed ID that Default.aspx skips, so the explorer never lists itself among
			// the user's applications.
			ApplicationEntry app = new ApplicationEntry(
				Metabase.cassiniConfirationAppID,
				"ObnoRel Cassini Web Server Explorer",
				"Cassini Web Server configuration utility",
				CassiniExplorerPort,
				PhysicalLocation,
				string.Empty,
				true);
			app.FrameworkVersion = "4.0";
			Metabase metabase = Metabase.Load();
			metabase.RegisterApplication(app, true);
		}

		private static void MakeApplicationEventLogOverwritable()
		{
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Eventlog\Application", true))
			{
				// A Retention of -1 keeps the log from overwriting entries; setting it to 0 lets
				// old entries be overwritten. The casts throw if either value is missing.
				int v = (int) k.GetValue("Retention");
				if (v == -1)
					k.SetValue("Retention", 0);
				int maxSize = (int) k.GetValue("MaxSize");
				// The size is raised to 16 * 1024 * 1024 = 16777216 bytes only when it is smaller,
				// and never lowered.
				if (maxSize < 16 * 1024 * 1024)
					k.SetValue("MaxSize", 16 * 1024 * 1024);
			}
		}

		public override void Install(IDictionary stateSaver)
		{
			try 
			{	
				base.Install(stateSaver);
				MakeApplicationEventLogOverwritable();
				RegisterCassiniConfigApp();
				CreateShortcuts();
			}
			catch(Exception ex)
			{
				// Wraps every failure with ex.ToString(), so the setup message shows the inner
				// stack trace.
				throw new ApplicationException("Cassini Explorer Ex:\r\n" + ex.ToString(), ex);
			}
		
		}

		public override void Commit (IDictionary savedState)
		{
			base.Commit (savedState);
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall (savedState);
			RemoveShortcuts();
			// The InstallState file lives under bin and is deleted only if present.
			if (File.Exists(ExplorerInstallStatePath))
				File.Delete(ExplorerInstallStatePath);
		}

		private static string CassiniExplorerFolder
		{
			get
			{
				FileInfo binFileInfo = new FileInfo(typeof(Installer).Assembly.Location);
				// FullName resolves "..", giving the same folder as PhysicalLocation.
				string cassiniExplorerFolderString = Path.Combine(binFileInfo.DirectoryName, "..");
				DirectoryInfo cassiniExplorerFolderInfo = new DirectoryInfo(cassiniExplorerFolderString);
				return cassiniExplorerFolderInfo.FullName;
			}
		}

		public static string StartMenuProgramsPart 
		{ get { 
				String [] components = Environment.GetFolderPath(Environment.SpecialFolder.Programs).Split(new Char [] {'\\'});
				// Keeps the last two parts of the Programs path, so ...\Start Menu\Programs gives
				// "Start Menu\Programs". This fails if the path has fewer than two parts.
				return components[components.Length - 2] + @"\" + components[components.Length - 1];
			}}

		private static string IconFolder
		{
			get
			{
				string iconFolder = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
				// Without ALLUSERSPROFILE, falls back to the current user's Programs folder;
				// otherwise the same relative part is placed under the all-users profile.
				if (iconFolder == null || iconFolder.Length == 0)
					iconFolder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
				else
					iconFolder = Path.Combine(iconFolder, StartMenuProgramsPart);
				iconFolder = Path.Combine(iconFolder, IconsRelativePath);
				return iconFolder;
			}
		}

		private static string ExplorerInstallStatePath
		{
			get
			{
				return Path.Combine(CassiniExplorerFolder, @"bin\cassiniexplorer.InstallState");
			}
		}

		private static string GetShortcutPath(string shortcutName)
		{
			return Path.Combine(IconFolder, shortcutName + ".lnk");
		}

		private static void CreateProgramIcon(string targetPath, string shortcutName, string iconLocation, string description)
		{
			string iconPath = GetShortcutPath(shortcutName);
			// An existing shortcut is left as it is, so reinstalling never overwrites a user's
			// edits.
			if (File.Exists(iconPath))
				return;
			IWshRuntimeLibrary.WshShellClass shell = new IWshRuntimeLibrary.WshShellClass();
			IWshRuntimeLibrary.IWshShortcut o = (IWshRuntimeLibrary.IWshShortcut) shell.CreateShortcut(iconPath);
			o.TargetPath = targetPath;
			o.Description = description;
			// An empty iconLocation keeps the shortcut's default icon.
			if (iconLocation.Length > 0)
				o.IconLocation = iconLocation;
			o.Save();
		}

		/// <summary> Detect quick if they are all in the path </summary>
		private static bool ShortcutsAlreadyThere()
		{
			foreach (string shortcut in shortcuts)
			{
				string iconPath = GetShortcutPath(shortcut);
				if (!File.Exists(iconPath))
					return false;
			}
			return true;
		}

		private void CreateShortcuts()
		{
			// This skips only when all three shortcuts exist; otherwise each missing one is
			// created and existing ones are kept.
			if (ShortcutsAlreadyThere())
				return;
			if (!Directory.Exists(IconFolder))
				Directory.CreateDirectory(IconFolder);
			{
				string targetPath = Path.Combine(CassiniExplorerFolder, "LocalStart.htm");
				string iconLocation = Path.Combine(CassiniExplorerFolder, "Explorer.ico");
				CreateProgramIcon(targetPath, shortcuts[0], iconLocation, "Configure ASP.NET applications running under ObnoRel Cassini Web Server");
				targetPath = Path.Combine(CassiniExplorerFolder, "Cassini EULA.rtf");
				CreateProgramIcon(targetPath, shortcuts[1], "", "Cassini Server usage terms and conditions");
				targetPath = Path.Combine(CassiniExplorerFolder, "doc\\Cassini Configuration API Documentation.chm");
				CreateProgramIcon(targetPath, shortcuts[2], "", "Cassini configuration API documentation for ASP.NET programmers.");
			}
		}

		static private void CleanupIconFolders()
		{
			DirectoryInfo inf = new DirectoryInfo(IconFolder);
			// Deletes only empty folders: first the product folder, then its parent, matching the
			// two levels of IconsRelativePath.
			if (inf.Exists && inf.GetFiles().Length == 0 && inf.GetDirectories().Length == 0)
				inf.Delete();
			DirectoryInfo parentInfo = inf.Parent;
			if (parentInfo.Exists && parentInfo.GetFiles().Length == 0 && parentInfo.GetDirectories().Length == 0)
				parentInfo.Delete();
		}

		static private void RemoveShortcuts()
		{
			foreach (string shortcut in shortcuts)
			{
				string iconPath = GetShortcutPath(shortcut);
				if (File.Exists(iconPath))
					File.Delete(iconPath);
			}
			CleanupIconFolders();
		}
	}
}
