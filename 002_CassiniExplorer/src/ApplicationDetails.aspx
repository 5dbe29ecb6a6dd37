<%@ Page Language="c#" AutoEventWireup="false" Inherits="CassiniExplorer.ApplicationDetails" %>
<html>
<head><title>Cassini Web Server Explorer: Application</title></head>
<body>
<h1>Application</h1>
<form id="Form1" method="post" runat="server">
<asp:ValidationSummary id="ValidationSummary1" runat="server" />
<input type="hidden" id="hiddenFilePath" runat="server" />
<table>
<tr><td>Application ID</td><td>
<asp:TextBox id="appIdTextBox" runat="server" Columns="40" Text='<%# DataBinder.Eval(applicationsDataSet.CassiniApplications.DefaultView[0], "ApplicationID") %>' />
<asp:ImageButton id="generateGuidImageButton" runat="server" ImageUrl="images/blank.gif" AlternateText="Generate" ToolTip="Generate" CausesValidation="False" />
<asp:RequiredFieldValidator id="appIdRequiredFieldValidator" runat="server" ControlToValidate="appIdTextBox" ErrorMessage="The application ID is required.">*</asp:RequiredFieldValidator>
<asp:RegularExpressionValidator id="appIdRegularExpressionValidator" runat="server" ControlToValidate="appIdTextBox" ValidationExpression="[{(]?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}[})]?" ErrorMessage="The application ID must be a GUID.">*</asp:RegularExpressionValidator>
</td></tr>
<tr><td>Name</td><td><asp:TextBox id="nameTextBox" runat="server" Columns="40" Text='<%# DataBinder.Eval(applicationsDataSet.CassiniApplications.DefaultView[0], "Name") %>' /></td></tr>
<tr><td>Description</td><td><asp:TextBox id="descriptionTextBox" runat="server" Columns="40" Rows="3" TextMode="MultiLine" Text='<%# DataBinder.Eval(applicationsDataSet.CassiniApplications.DefaultView[0], "Description") %>' /></td></tr>
<tr><td>Physical path</td><td>
<asp:TextBox id="physicalPathTextBox" runat="server" Columns="60" Text='<%# DataBinder.Eval(applicationsDataSet.CassiniApplications.DefaultView[0], "PhysicalPath") %>' />
<asp:RequiredFieldValidator id="phyicalLocationRequiredFieldValidator" runat="server" ControlToValidate="physicalPathTextBox" ErrorMessage="The physical path is required.">*</asp:RequiredFieldValidator>
<asp:CustomValidator id="physicalPathCustomValidator" runat="server" ControlToValidate="physicalPathTextBox" ErrorMessage="The physical path does not exist.">*</asp:CustomValidator>
</td></tr>
<tr id="pickFileRow" runat="server"><td><asp:Label id="pickFileLabel" runat="server" Text="Pick a local file" /></td><td><input type="file" id="filePick" runat="server" /></td></tr>
<tr><td>Default document</td><td>
<asp:TextBox id="defaultDocumentTextBox" runat="server" Columns="40" Text='<%# DataBinder.Eval(applicationsDataSet.CassiniApplications.DefaultView[0], "DefaultDocument") %>' />
<asp:CustomValidator id="defaultDocumentCustomValidator" runat="server" ControlToValidate="defaultDocumentTextBox" ErrorMessage="The default document does not exist in the physical path.">*</asp:CustomValidator>
</td></tr>
<tr><td>Port</td><td>
<asp:RadioButton id="ephemeralPortRadioButton" runat="server" GroupName="PortGroup" Text="Automatic" AutoPostBack="True" />
<asp:RadioButton id="explicityPortRadioButton" runat="server" GroupName="PortGroup" Text="Explicit" AutoPostBack="True" />
<asp:TextBox id="portTextBox" runat="server" Columns="6" Text='<%# DataBinder.Eval(applicationsDataSet.CassiniApplications.DefaultView[0], "Port") %>' />
<asp:CustomValidator id="portNumberCustomValidator" runat="server" ControlToValidate="portTextBox" ErrorMessage="The port must be a number from 1 to 65534.">*</asp:CustomValidator>
<asp:CustomValidator id="portAvailabilityCustomValidator" runat="server" ControlToValidate="portTextBox" ErrorMessage="The port is in use.">*</asp:CustomValidator>
</td></tr>
<tr><td>CLR version</td><td><asp:DropDownList id="clrVersionDropDownList" runat="server" /></td></tr>
<tr><td>Keep running</td><td><asp:CheckBox id="keepRunningCheckBox" runat="server" Checked='<%# DataBinder.Eval(applicationsDataSet.CassiniApplications.DefaultView[0], "KeepRunning") %>' /></td></tr>
</table>
<asp:ImageButton id="submitImageButton" runat="server" ImageUrl="images/blank.gif" AlternateText="Save" ToolTip="Save" />
<asp:ImageButton id="cancelImageButton" runat="server" ImageUrl="images/blank.gif" AlternateText="Cancel" ToolTip="Cancel" CausesValidation="False" />
</form>
</body>
</html>
