<%@ Page Language="C#" %>
<%-- Placeholder of the web application's login page. --%>
<html>
<head><title>JALLELIX</title></head>
<body>Login</body>
</html>
