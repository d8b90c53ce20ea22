<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.AdminKPIDisplay, Lorvevex.Replicator.CentralAdmin" %>
<asp:DataList ID="dlAdminKPIs" runat="server" OnItemCommand="dlAdminKPIs_ItemCommand">
<ItemTemplate><asp:LinkButton runat="server" Text='<%# Eval("Name") %>' /></ItemTemplate>
</asp:DataList>
