<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.KPIDisplay, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DataList ID="dlKPIs" runat="server" OnItemDataBound="dlKPIs_DataBinding" OnItemCommand="dlKPIs_ItemCommand" />
<asp:DataList ID="dlInnerKPIs" runat="server" />
<asp:Panel ID="pnlAdditionalInfo" runat="server" />
<asp:Label ID="lblAdditionalInfo" runat="server" />
<asp:HyperLink ID="hlServer" runat="server" />
