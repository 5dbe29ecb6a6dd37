using System;
using System.Text;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Security.Principal;

using CassiniConfiguration;

namespace CassiniExplorer
{
	/// <summary>
	/// Main webpage of the explorer
	/// </summary>
	public class _Default : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.DataGrid DataGrid1;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		/// <summary>
		/// Longest physical path shown in the grid; longer paths are shortened by
		/// PathCompactPathEx.
		/// </summary>
		const int physicalPathMaxLen = 40;

		/// <summary>
		/// Collects the client IDs of the status labels during data binding; it stays null when no
		/// row is bound, and then no script is emitted.
		/// </summary>
		StringBuilder statusControlIDsScript = null;

		#region PathCompactPathEx declaration
		/// <summary>
		/// cchMax counts the terminating null, so a 40-character limit gives at most 39 visible
		/// characters and fits the buffer sized by the same constant.
		/// </summary>
		[DllImportAttribute("shlwapi.dll", EntryPoint="PathCompactPathEx", CharSet=CharSet.Auto)]
				extern private static bool PathCompactPathEx(
						[Out] StringBuilder pszOut,
						string szPath,
						int cchMax,
						int dwFlags);
		#endregion

		protected ApplicationsDataSet applicationsDataSet;
		private void Page_Load(object sender, System.EventArgs e)
		{
			AjaxPro.Utility.RegisterTypeForAjax(typeof(_Default));
			// Binds only on the first request; postbacks keep the grid from view state, and
			// unregistering rebinds on its own.
			if (!IsPostBack)
				RefreshApplications();
		}

		private void RefreshApplications()
		{
			PopulateDataset();
			// The console's own entry is never listed, so an empty list sends the user to the
			// details page to add an application, and DataBind is not reached.
			if (applicationsDataSet.CassiniApplications.Count == 0)
				Response.Redirect("ApplicationDetails.aspx");
			DataBind();
		}

		/// <summary>
		/// Static so other pages can fill the same dataset; the browse URL takes the scheme and
		/// host of the current request.
		/// </summary>
		static public void AddAppRecordToDataSet(ApplicationsDataSet appsDS, ApplicationEntry app, System.Web.HttpRequest request)
		{
			appsDS.CassiniApplications.AddCassiniApplicationsRow(
					app.ApplicationID.ToString(),
					app.PhysicalPath,
					app.Port,
					app.IsRunning(),
					app.GetFriendlyName(),
					app.Name,
					app.Description,
					new Uri(app.GetUrl(request.Url.Scheme, request.Url.Host)),
					new Uri(app.GetLocalhostUrl()),
					app.DefaultDocument,
					app.KeepRunning );
		}

		private void PopulateDataset()
		{
			applicationsDataSet.Clear();
			Metabase metabase = Metabase.Load();
			foreach( ApplicationEntry app in metabase.Applications )
			{
				// The console's own registration is left out so it cannot be unregistered from its
				// own list.
				if (app.ApplicationID == Metabase.cassiniConfirationAppID)
					continue;
				AddAppRecordToDataSet(applicationsDataSet, app, Request);
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.applicationsDataSet = new CassiniExplorer.ApplicationsDataSet();
			((System.ComponentModel.ISupportInitialize)(this.applicationsDataSet)).BeginInit();
			this.DataGrid1.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.DataGrid1_ItemCommand);
			this.DataGrid1.ItemDataBound += new System.Web.UI.WebControls.DataGridItemEventHandler(this.DataGrid1_ItemDataBound);
			this.Load += new System.EventHandler(this.Page_Load);
			// 
			// applicationsDataSet
			// 
			this.applicationsDataSet.DataSetName = "ApplicationsDataSet";
			this.applicationsDataSet.Locale = new System.Globalization.CultureInfo("en-US");
			((System.ComponentModel.ISupportInitialize)(this.applicationsDataSet)).EndInit();

		}
		#endregion

		/// <summary>
		/// Runs after data binding has seen every row; closes the array opened in
		/// DataGrid1_ItemDataBound.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender (e);
			if (statusControlIDsScript != null)
			{
				statusControlIDsScript.Append(");\n</script>");
				// The fixed key keeps the script to one copy per page.
				RegisterStartupScript("{09514C8D-3F49-460d-A879-83A80241E307}", statusControlIDsScript.ToString());
			}
		}

		private void DataGrid1_ItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
		{
			// Header, footer and separator items have no data item.
			if (e.Item.DataItem == null)
				return;
			string appName = null;
			ImageButton unregButton = null;
			Label statusLabel = null;
			foreach(TableCell cell in e.Item.Cells)
			foreach(Control c in cell.Controls)
			{
				switch(c.ID)
				{
					case "deleteAppImageButton":
						// Only the first control with each ID in a row is used.
						if (unregButton == null)
							unregButton = (ImageButton) c;
						break;
					case "AppHyperLink":
						// The markup HTML-encodes the link text; the prompt takes the name itself.
						if (appName == null)
							appName = HttpUtility.HtmlDecode(((HyperLink) c).Text);
						break;
					case "statusLabel":
						if (statusLabel == null)
						{
							DataRowView appsDataRowView = (DataRowView) e.Item.DataItem;
							ApplicationsDataSet.CassiniApplicationsRow app = (ApplicationsDataSet.CassiniApplicationsRow) appsDataRowView.Row;
							statusLabel = (Label) c;
							// AppID lets client script match the label to the appID values
							// returned by GetAppsStatus.
							statusLabel.Attributes["AppID"] = app.ApplicationID.ToString();
							if (statusControlIDsScript == null)
							{
								statusControlIDsScript = new StringBuilder();
								statusControlIDsScript.Append("\n<script language='javascript'>\n\tvar statusControlIDs = new Array(");
								statusControlIDsScript.AppendFormat("'{0}'", c.ClientID);
							}
							else
								statusControlIDsScript.AppendFormat(", '{0}'", c.ClientID);
						}
						break;
				}// switch(c.ID)
			} // foreach(Control ....
			// With no link text, the prompt reads "unregister the application".
			if (appName == null)
				appName = "the";
			// Returning false from confirm cancels the postback, so ItemCommand never fires. The
			// name is encoded for a script string, so a quote in it cannot end the string.
			if (unregButton != null)
				unregButton.Attributes["onClick"] 
						= string.Format("return confirm('Are sure you want to unregister {0} application?');", HttpUtility.JavaScriptStringEncode(appName));
		}

		private void UnregisterApplication(string appIDString)
		{
			// The Guid constructor throws FormatException on a malformed argument.
			Guid appID = new Guid(appIDString);
			Metabase.UnregisterApplication(appID);
			// Rebinds so the removed row goes away, or redirects when none remain.
			RefreshApplications();
		}

		private void DataGrid1_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			switch(e.CommandName)
			{
				case "DeleteApplication":
					UnregisterApplication(e.CommandArgument.ToString());
					break;
			}
		}

		public string GetDisplayPath(object pathObject)
		{
			string physicalPath = (string) pathObject;
			if (physicalPath.Length > physicalPathMaxLen)
			{
				StringBuilder s = new StringBuilder(physicalPathMaxLen);
				PathCompactPathEx(s, physicalPath, physicalPathMaxLen, 0);
				physicalPath = s.ToString();
			}
			return physicalPath;
		}

		/// <summary>
		/// Returns text of status indication for Running App ASPX page
		/// </summary>
		/// <remarks>
		/// There should be no overloads of this method with parameter type Object because
		/// WebForms Engine will get confused and do not display correct values of templates.
		/// </remarks>
		public string GetAppStatus(object isRunningObject)
		{
			bool isRunning = (bool) isRunningObject;
			if (!isRunning)
					return "Not Running";
			return "Running";
		}

		/// <summary>
		/// Returns tooltip string of status indication for Running App ASPX page
		/// </summary>
		/// <remarks>
		/// There should be no overloads of this method with parameter type Object because
		/// WebForms Engine will get confused and do not display correct values of templates.
		/// </remarks>
		public string GetAppTooltip(object appDescription)
		{
			// A null or empty description both give the plain tooltip.
			if (appDescription == null)
				return "Click to Browse";
			string s = (string) appDescription;
			if (s.Length == 0)
				return "Click to Browse";
			return string.Format("{0}\nApp Description: {1}", "Click to Browse", s);
		}

		/// <summary>
		/// AjaxPro serializes these public fields by name, so renaming them changes what client
		/// script receives.
		/// </summary>
		public struct QuickAppStatus 
		{
			public string appID;
			public bool isRunning;
		}

		/// <summary>
		/// AJAX callback to return quick status of registered apps
		/// </summary>
		[AjaxPro.AjaxMethodAttribute()]
		public  QuickAppStatus [] GetAppsStatus() 
		{
			Metabase metabase = Metabase.Load();
			int n = metabase.Applications.Length;
			QuickAppStatus [] status = new QuickAppStatus[n];
			for(int i = 0; i < n; i++)
			{
				ApplicationEntry app = metabase.Applications[i];
				status[i].appID = app.ApplicationID.ToString();
				status[i].isRunning = app.IsRunning();
			}
			return status;
		}

	}
}
