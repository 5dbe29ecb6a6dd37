<%@ Page Language="c#" AutoEventWireup="false" Inherits="CassiniExplorer._Default" %>
<html>
<head>
<title>Cassini Web Server Explorer</title>
<script type="text/javascript">
// Every few seconds the server reports each application's status, and the labels follow it.
function refreshAppsStatus() {
	if (typeof statusControlIDs == 'undefined')
		return;
	CassiniExplorer._Default.GetAppsStatus(function (res) {
		if (res.error != null)
			return;
		for (var i = 0; i < statusControlIDs.length; i++) {
			var label = document.getElementById(statusControlIDs[i]);
			for (var j = 0; j < res.value.length; j++)
				if (res.value[j].appID == label.getAttribute('AppID'))
					label.innerHTML = res.value[j].isRunning ? 'Running' : 'Not Running';
		}
	});
}
setInterval(refreshAppsStatus, 3000);
</script>
</head>
<body>
<h1>Cassini Web Server Explorer</h1>
<form id="Form1" method="post" runat="server">
<asp:DataGrid id="DataGrid1" runat="server" AutoGenerateColumns="False" CellPadding="4" DataSource="<%# applicationsDataSet %>" DataMember="CassiniApplications">
<Columns>
<asp:TemplateColumn HeaderText="Application"><ItemTemplate>
<asp:HyperLink id="AppHyperLink" runat="server" Text='<%# HttpUtility.HtmlEncode((string) DataBinder.Eval(Container.DataItem, "FriendlyName")) %>' NavigateUrl='<%# "GoToApplication.aspx?" + DataBinder.Eval(Container.DataItem, "ApplicationID") %>' ToolTip='<%# GetAppTooltip(DataBinder.Eval(Container.DataItem, "Description")) %>' />
</ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Physical Path"><ItemTemplate><%# GetDisplayPath(DataBinder.Eval(Container.DataItem, "PhysicalPath")) %></ItemTemplate></asp:TemplateColumn>
<asp:BoundColumn DataField="Port" HeaderText="Port" />
<asp:TemplateColumn HeaderText="Status"><ItemTemplate>
<asp:Label id="statusLabel" runat="server" Text='<%# GetAppStatus(DataBinder.Eval(Container.DataItem, "IsRunning")) %>' />
</ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate>
<a href='ApplicationDetails.aspx?AppID=<%# DataBinder.Eval(Container.DataItem, "ApplicationID") %>'>Edit</a>
<asp:ImageButton id="deleteAppImageButton" runat="server" ImageUrl="images/blank.gif" AlternateText="Unregister" ToolTip="Unregister" CommandName="DeleteApplication" CommandArgument='<%# DataBinder.Eval(Container.DataItem, "ApplicationID") %>' />
</ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<p><a href="ApplicationDetails.aspx">Add an application</a></p>
</form>
</body>
</html>
