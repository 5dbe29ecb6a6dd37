<%@ Page Language="c#" AutoEventWireup="false" Inherits="CassiniExplorer.GoToApplication" %>
<html><body></body></html>
