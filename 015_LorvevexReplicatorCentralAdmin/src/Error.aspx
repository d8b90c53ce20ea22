<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.Error, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<asp:Label ID="lblErrorMessage" runat="server" />
</asp:Content>
