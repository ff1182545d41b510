<%@ Page Language="C#" Inherits="Welririx.Home.HomePage" %>
<!DOCTYPE html>
<html>
<head><title>Home</title></head>
<body>
  <form id="HomeForm" runat="server"></form>
</body>
</html>
