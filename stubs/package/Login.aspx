<%@ Page Language="C#" %>
<html>
<head><title>JALLELIX</title></head>
<body>Login</body>
</html>
