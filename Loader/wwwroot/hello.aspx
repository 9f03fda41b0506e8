<%@ Page Language="C#" %>
<html>
<head><title>TalriVia ASP.NET</title></head>
<body>
<p>ASP.NET page at <%= DateTime.Now.ToString("s") %>, request <%= Request.HttpMethod %> <%= Request.RawUrl %></p>
</body>
</html>
