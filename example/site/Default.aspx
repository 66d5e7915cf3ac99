<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Import Namespace="Fenlano.Mscd.Client" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    <ul>
        <li>Logo: <img id="logo" src="<%= StaticFile.Href("images/logo.png") %>" /></li>
        <li>Styles, version given: <a id="styles-given" href="<%= StaticFile.StylesPackage("main", "2") %>">styles</a></li>
        <li>Scripts folder: <a id="path" href="<%= StaticFile.GetPath("scripts") %>">scripts</a></li>
    </ul>
    <mscd:MinifiedContainer ID="Script" runat="server">
        <script>
            // The script container writes this minified.
            var example = {
                name : "minified",
                size : 1
            };
        </script>
    </mscd:MinifiedContainer>
    <mscd:MinifiedContainer ID="Style" ContentType="Stylesheet" TestMinify="true" runat="server">
        <style>
            ul li {
                margin : 0px;
            }
        </style>
    </mscd:MinifiedContainer>
</asp:Content>
