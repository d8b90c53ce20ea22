<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.KPIDisplay, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DataList ID="dlKPIs" runat="server" OnItemDataBound="dlKPIs_DataBinding" OnItemCommand="dlKPIs_ItemCommand">
<ItemTemplate><asp:ImageButton ID="imgStatus" runat="server" CommandName="SelectKPISet" /> <asp:LinkButton runat="server" CommandName="SelectKPISet" Text='<%# Eval("Name") %>' /><asp:Label ID="lblKPISetID" runat="server" Visible="false" Text='<%# Eval("Id") %>' /></ItemTemplate>
</asp:DataList>
<asp:Table ID="descriptionTable1" runat="server" Visible="false"><asp:TableRow><asp:TableCell><asp:Label ID="descriptionKPI" runat="server" /></asp:TableCell></asp:TableRow></asp:Table>
<asp:DataList ID="dlInnerKPIs" runat="server" OnItemDataBound="dlKPIs_DataBinding" OnItemCommand="dlKPIs_ItemCommand">
<ItemTemplate><asp:ImageButton ID="imgStatus" runat="server" CommandName="SelectKPISet" /> <asp:LinkButton runat="server" CommandName="SelectKPISet" Text='<%# Eval("Name") %>' /><asp:Label ID="lblKPISetID" runat="server" Visible="false" Text='<%# Eval("Id") %>' /></ItemTemplate>
</asp:DataList>
<asp:Table ID="descriptionTable2" runat="server" Visible="false"><asp:TableRow><asp:TableCell><asp:Label ID="subDescriptionKPI" runat="server" /></asp:TableCell></asp:TableRow></asp:Table>
<asp:Panel ID="pnlAdditionalInfo" runat="server" Visible="false"><asp:Label ID="lblAdditionalInfo" runat="server" /></asp:Panel>
<asp:HyperLink ID="hlServer" runat="server" Visible="false" />
