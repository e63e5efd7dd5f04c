<%@ Page Language="C#" AutoEventWireup="true" Src="ResultUPIRazorPay.aspx.cs" Inherits="PaymentGateway_ResultUPIRazorPay" %>
<!DOCTYPE html>
<html>
<head><title>Transaction Status</title></head>
<body>
    <div id="divTransactionStatus" runat="server"></div>
</body>
</html>
