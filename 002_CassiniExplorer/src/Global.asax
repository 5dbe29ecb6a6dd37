<%@ Application Inherits="CassiniExplorer.Global" %>
