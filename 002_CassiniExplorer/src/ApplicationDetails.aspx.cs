/*
 * Lets a user create a new application entry or edit an existing one, then saves it to the
 * Metabase. On the first request the page fills its fields. With an AppID in the query string it
 * loads that entry into the dataset and data-binds. Without one it sets defaults and fills the
 * runtime version list. On a postback, client script registered on every request has already
 * copied the file picker's path into a hidden field. The server splits that path into folder and
 * default document. Custom validators check the port, folder and document before the submit
 * handler builds an ApplicationEntry, registers it with replace set, and redirects to the
 * application root.
 */
namespace CassiniExplorer {
    using System;
    using System.ComponentModel;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.IO;


    using CassiniConfiguration;

    public class ApplicationDetails : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.RadioButton ephemeralPortRadioButton;
        protected System.Web.UI.WebControls.TextBox portTextBox;
        protected System.Web.UI.WebControls.TextBox nameTextBox;
        protected System.Web.UI.WebControls.ValidationSummary ValidationSummary1;
        /// <summary>
        /// Created in InitializeComponent; in edit mode it holds the single record added by
        /// _Default.AddAppRecordToDataSet, which DataBind then pushes into the form controls.
        /// </summary>
        protected ApplicationsDataSet applicationsDataSet;
        protected System.Web.UI.WebControls.RadioButton explicityPortRadioButton;
        protected System.Web.UI.HtmlControls.HtmlInputFile filePick;
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenFilePath;
        protected System.Web.UI.WebControls.TextBox descriptionTextBox;
        protected System.Web.UI.WebControls.TextBox appIdTextBox;
        protected System.Web.UI.WebControls.TextBox physicalPathTextBox;
        protected System.Web.UI.WebControls.TextBox defaultDocumentTextBox;
        protected System.Web.UI.WebControls.RequiredFieldValidator phyicalLocationRequiredFieldValidator;
        protected System.Web.UI.WebControls.CustomValidator physicalPathCustomValidator;
        protected System.Web.UI.WebControls.RequiredFieldValidator appIdRequiredFieldValidator;
        protected System.Web.UI.WebControls.Label pickFileLabel;
        protected System.Web.UI.HtmlControls.HtmlTableRow pickFileRow;
        protected System.Web.UI.WebControls.RegularExpressionValidator appIdRegularExpressionValidator;
        protected System.Web.UI.WebControls.CustomValidator defaultDocumentCustomValidator;
        protected System.Web.UI.WebControls.CustomValidator portAvailabilityCustomValidator;
        protected System.Web.UI.WebControls.DropDownList clrVersionDropDownList;
        protected System.Web.UI.WebControls.ImageButton generateGuidImageButton;
        protected System.Web.UI.WebControls.ImageButton submitImageButton;
        protected System.Web.UI.WebControls.CheckBox keepRunningCheckBox;
        protected System.Web.UI.WebControls.CustomValidator portNumberCustomValidator;
        protected System.Web.UI.WebControls.ImageButton cancelImageButton;

        private void Page_Load(object sender, System.EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // The picked path is later opened with FileInfo on the server's own disk, so the
                // picker row is shown only when the browser runs on the server machine.
                if (!IsClientLocal) {
                    pickFileRow.Visible = false;
                }


                ApplicationEntry app = null;
                if (IsEditingExisting)
                {
                    Metabase metabase = Metabase.Load();
                    // new Guid throws a FormatException if AppID is not a well-formed GUID.
                    app = metabase.FindApplication(new Guid(Request.QueryString["AppID"]));
                    _Default.AddAppRecordToDataSet(applicationsDataSet, app, Request);

                    // Edit mode always shows the explicit port box, even when the stored port is
                    // 0.
                    explicityPortRadioButton.Checked = true;
                    portTextBox.Visible = true;

                    this.DataBind();
                }
                else
                {
                    // A port of "0" means any free port; submit writes 0 whenever the ephemeral
                    // radio button is checked.
                    portTextBox.Text = "0";
                    ephemeralPortRadioButton.Checked = true;
                    portTextBox.Visible = false;
                    keepRunningCheckBox.Checked = true;
                }


                // app is null for a new entry, so the list falls back to the running runtime's
                // version.
                PopulateClrVersionList(app);


            }
            else
            {

                // File pick requires some handling for local file picking
                // We can detect the file from the hidden field
                string fileName = hiddenFilePath.Value.Trim();
                // Only a path naming an existing file is used; clearing the hidden field stops a
                // later postback from applying it again.
                if (fileName.Length > 0) {
                    FileInfo fi = new FileInfo(fileName);
                    if (fi.Exists) {
                        this.physicalPathTextBox.Text = fi.DirectoryName;
                        this.defaultDocumentTextBox.Text = fi.Name;
                        hiddenFilePath.Value = string.Empty;
                    }
                }
            }


            // copy the document name over 
            string script = "<script>\r\n" +
                "function CopyDefaultDocumentName()\r\n" +
                "{ \r\n" +
                "\tvar form = document.forms['Form1'];\r\n" +
                "\tif (form == null)\r\n" +
                "\t\tform = document.Form1;\r\n" +
                "\tform.hiddenFilePath.value = form.filePick.value; \r\n" +
                "\tform.filePick.value = \"\"; \r\n" +
                "}\r\n" +
                "</script>\r\n";

            // Registered on every request so the onsubmit hook below always finds
            // CopyDefaultDocumentName; the path then reaches the server as text in hiddenFilePath.
            RegisterClientScriptBlock("CopyFileNameScript", script);
            RegisterOnSubmitStatement("CopyFileName", "CopyDefaultDocumentName();");
        }

        /// <summary>
        /// Adds clrVersion only when no item already has it as value or text, so a version found on
        /// disk and the same stored version appear once.
        /// </summary>
        private void AddClrItemIfNecessary(string clrVersion, string appVersion) {
            foreach (ListItem item in this.clrVersionDropDownList.Items) {
                if (item.Value == clrVersion || item.Text == clrVersion)
                    return;
            }
            clrVersionDropDownList.Items.Add(clrVersion);
        }

        /// <summary>
        /// Scans the framework folders under %windir%; a folder such as "v1.1.4322" is parsed as
        /// Version 1.1.4322 and listed as "1.1" by ToString(2).
        /// </summary>
        private void PopulateClrVersionList(ApplicationEntry app) {
            string appVersion = app == null ? string.Empty : app.FrameworkVersion;

            // used to figure out what version to run under
            string windir = Environment.GetEnvironmentVariable("windir");
            DirectoryInfo winNetDir = new DirectoryInfo(Path.Combine(windir, @"microsoft.net\framework"));
            foreach (DirectoryInfo versionDir in winNetDir.GetDirectories()) {
                string name = versionDir.Name;
                string version = name;
                // Only names of the form 'v' followed by a digit are considered; other folders are
                // ignored.
                if (name.Length > 1 && name[0] == 'v' && Char.IsDigit(name[1])) {
                    version = name.TrimStart('v');
                    try {
                        // Version needs at least major.minor, so a folder like "v2" throws here
                        // and the empty catch skips it.
                        Version v = new Version(version);
                        AddClrItemIfNecessary(v.ToString(2), appVersion);
                    }
                    catch {
                    }
                }
            }

            // A stored version is added even if no matching folder exists, so the saved setting
            // stays selectable.
            if (appVersion.Length > 0) {
                // Add - may force server to not be properly configured
                AddClrItemIfNecessary(appVersion, appVersion);
                this.clrVersionDropDownList.SelectedValue = appVersion;
            }
            else {
                // New entries default to the major.minor of the runtime this page is running on,
                // which is expected to be one of the listed folders.
                this.clrVersionDropDownList.SelectedValue = Environment.Version.ToString(2);
            }
        }

        /// <summary>
        /// True only when both server variables are non-empty and the remote address string equals
        /// the local one exactly; a missing value gives false.
        /// </summary>
        private bool IsClientLocal {
            get {
                string addr1 = Request.ServerVariables["REMOTE_ADDR"];
                if (addr1 == null || addr1.Length == 0)
                   return false;

                string addr2 = Request.ServerVariables["LOCAL_ADDR"];
                if (addr2 == null || addr2.Length == 0)
                    return false;

                return addr1 == addr2;
            }
        }

        // Helper to see if we have a request to simply edit
        private bool IsEditingExisting 
        {
            // Any non-empty AppID counts as edit mode; its format is checked only when parsed.
            get 
            {
                string appID = Request.QueryString["AppID"];
                return (appID != null && appID.Length > 0);
            }
        }


        /// <summary>
        /// Handlers, including the Load handler for Page_Load, must be attached before base.OnInit
        /// so they are in place when those events fire.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.applicationsDataSet = new ApplicationsDataSet();
            ((System.ComponentModel.ISupportInitialize)(this.applicationsDataSet)).BeginInit();
            this.ephemeralPortRadioButton.CheckedChanged += new System.EventHandler(this.ephemeralPortRadioButton_CheckedChanged);
            this.explicityPortRadioButton.CheckedChanged += new System.EventHandler(this.ephemeralPortRadioButton_CheckedChanged);
            this.portNumberCustomValidator.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.portNumberCustomValidator_ServerValidate);
            this.portAvailabilityCustomValidator.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.portAvailabilityCustomValidator_ServerValidate);
            this.generateGuidImageButton.Click += new System.Web.UI.ImageClickEventHandler(this.generateGuidImageButton_Click);
            this.physicalPathCustomValidator.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.physicalPathCustomValidator_ServerValidate);
            this.defaultDocumentCustomValidator.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.defaultDocumentCustomValidator_ServerValidate);
            this.submitImageButton.Click += new System.Web.UI.ImageClickEventHandler(this.submitImageButton_Click);
            this.cancelImageButton.Click += new System.Web.UI.ImageClickEventHandler(this.cancelImageButton_Click);
            this.cancelImageButton.Load += new System.EventHandler(this.cancelImageButton_Load);
            // 
            // applicationsDataSet
            // 
            this.applicationsDataSet.DataSetName = "ApplicationsDataSet";
            this.applicationsDataSet.Locale = new System.Globalization.CultureInfo("en-US");
            this.Load += new System.EventHandler(this.Page_Load);
            ((System.ComponentModel.ISupportInitialize)(this.applicationsDataSet)).EndInit();
        }

        /// <summary>
        /// Both radio buttons share this handler, so the port box follows whichever button is now
        /// checked.
        /// </summary>
        private void ephemeralPortRadioButton_CheckedChanged(object sender, System.EventArgs e)
        {
            portTextBox.Visible = explicityPortRadioButton.Checked;
        }

        private void generateAppGuidButton_Click(object sender, System.EventArgs e)
        {
            appIdTextBox.Text = Guid.NewGuid().ToString().ToUpper();
        }

        /// <summary>
        /// Server-side check that marks the required-field validator failed when the physical path
        /// is empty; submit runs it before reading IsValid.
        /// </summary>
        private void ValidateInput()
        {
            if (physicalPathTextBox.Text.Length == 0)
            {
                phyicalLocationRequiredFieldValidator.IsValid = false;
            }
        }

        /// <summary>
        /// Port 0 needs no check. If the app ID belongs to a stored entry already using this port,
        /// that port is accepted; otherwise the Metabase decides. For example, an app saved on 8080
        /// and resubmitted with 8080 passes without CanUsePort. An empty app ID skips the check.
        /// </summary>
        private void portAvailabilityCustomValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            if (Page.IsValid)
            {
                int port = int.Parse(portTextBox.Text);

                // we had "auto-detect" port so no special validation needed. We 
                // also skip our port when editing existing apps
                if (port == 0)
                    return;

                if (appIdTextBox.Text.Length > 0) {
                    Guid appID = new Guid(appIdTextBox.Text);
                    Metabase metabase = Metabase.Load();
                    ApplicationEntry app = metabase.FindApplication(appID);


                    if (app != null && app.Port == port)
                        return;

                    args.IsValid = Metabase.Load().CanUsePort(port);
                }
            }
        }

        /// <summary>
        /// The path must name an existing directory; any exception from the check counts as
        /// invalid.
        /// </summary>
        private void physicalPathCustomValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            try
            {
                args.IsValid = System.IO.Directory.Exists(args.Value);
            }
            catch (System.Exception)
            {
                args.IsValid = false;
            }
        }

        private void defaultDocumentCustomValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            // The document is resolved against the entered folder, e.g. "C:\site" and
            // "default.aspx" give "C:\site\default.aspx".
            string fullName = System.IO.Path.Combine(physicalPathTextBox.Text, args.Value);
            try
            {
                args.IsValid = System.IO.File.Exists(fullName);
            }
            catch
            {
                args.IsValid = false;
            }
        }

        private void generateGuidImageButton_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            // Fills the ID box with a fresh GUID in upper case.
            appIdTextBox.Text = Guid.NewGuid().ToString().ToUpper();
        }

        private void submitImageButton_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            ValidateInput();

            if (!IsValid)
                return;

            // An ephemeral choice ignores the text box and stores 0.
            int port = ephemeralPortRadioButton.Checked ? 0 : int.Parse(portTextBox.Text);
            ApplicationEntry entry = new ApplicationEntry(
                new Guid(appIdTextBox.Text),
                nameTextBox.Text,
                descriptionTextBox.Text,
                port,
                physicalPathTextBox.Text,
                defaultDocumentTextBox.Text,
                keepRunningCheckBox.Checked);

            entry.FrameworkVersion = clrVersionDropDownList.SelectedValue;

            Metabase metabase = Metabase.Load();
            // Replace is set, so saving an edited entry overwrites the stored entry with the same
            // ID rather than adding another.
            metabase.RegisterApplication(entry, true/*replace*/);
            System.Threading.Thread.Sleep(500);

            Response.Redirect(Request.ApplicationPath);
        }

        private void cancelImageButton_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            Response.Redirect(Request.ApplicationPath);
        }

        private void cancelImageButton_Load(object sender, System.EventArgs e)
        {
            // Added on first load only; the attribute persists in view state. The client script
            // navigates to Default.aspx and returns false, so the browser normally posts nothing
            // and the server click handler is a fallback.
            if (!Page.IsPostBack)
                cancelImageButton.Attributes["onClick"] = "window.location='Default.aspx'; return false;";
        }

        /// <summary>
        /// Checks only while the port box is visible; otherwise args.IsValid keeps its default of
        /// true.
        /// </summary>
        private void portNumberCustomValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            try
            {
                // don't care about the port unless explicity specified
                if (portTextBox.Visible)
                {
                    int port = int.Parse(args.Value);
                    // Accepts 1 to 65534; e.g. "65535" and "0" fail, and non-numeric text throws
                    // in int.Parse and is caught as invalid.
                    args.IsValid = (port >0 && port < 0xffff);
                }
            }
            catch
            {
                args.IsValid = false;
            }
        }
    }
}
