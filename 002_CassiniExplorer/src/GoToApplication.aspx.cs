using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using CassiniConfiguration;

namespace CassiniExplorer
{
	/// <summary>
	/// Summary description for GoToApplication.
	/// </summary>
	public class GoToApplication : System.Web.UI.Page
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Only the first query-string value is read, whatever its key.
			if (Request.QueryString.Count > 0)
			{
				string str = Request.QueryString[0];
				Guid appID;
				try
				{
					// A malformed GUID leaves an empty page instead of an error.
					appID = new Guid(str);
				}
				catch
				{
					return;
				}
				Metabase metabase = Metabase.Load();
				ApplicationEntry app = metabase.FindApplication(appID);
				// An unknown ID also renders an empty page; the redirect keeps the request's
				// scheme and host.
				if (app != null)
					Response.Redirect(app.GetUrl(Request.Url.Scheme, Request.Url.Host));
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
