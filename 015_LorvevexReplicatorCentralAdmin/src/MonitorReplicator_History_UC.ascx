<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_History_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DropDownList ID="cbTimeInterval" runat="server" OnSelectedIndexChanged="cbTimeInterval_SelectedIndexChanged" AutoPostBack="true" />
<asp:DataGrid ID="dgPublishServers" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgPublishServers_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="ID" Visible="false" />
<asp:TemplateColumn><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, null, null) %>'><%# Eval("Url") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><asp:Image ID="imgEnabled" runat="server" /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn /><asp:TemplateColumn /><asp:TemplateColumn /><asp:TemplateColumn /><asp:TemplateColumn />
<asp:TemplateColumn /><asp:TemplateColumn /><asp:TemplateColumn /><asp:TemplateColumn /><asp:TemplateColumn />
<asp:TemplateColumn />
</Columns>
</asp:DataGrid>
<asp:Label ID="lblConnectionsTotalsSince" runat="server" />
<asp:DataGrid ID="dgConnections" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgConnections_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="ServerID" Visible="false" />
<asp:TemplateColumn><ItemTemplate><%# Eval("PublishServer.Url") %></ItemTemplate></asp:TemplateColumn>
<asp:BoundColumn DataField="Name" />
<asp:TemplateColumn /><asp:TemplateColumn /><asp:TemplateColumn />
<asp:TemplateColumn Visible="false"><ItemTemplate><%# Eval("PublishServer.RemoteID") %></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:Label ID="lblLastUpdatedDiskStats" runat="server" />
<asp:DataGrid ID="dgLocalStatistics" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgLocalStatistics_ItemDataBound">
<Columns><asp:TemplateColumn /><asp:BoundColumn DataField="Name" /><asp:TemplateColumn /><asp:BoundColumn DataField="FloodPercentage" /></Columns>
</asp:DataGrid>
<asp:Label ID="lblLastUpdatedMemStats" runat="server" />
<asp:DataGrid ID="dgServerStatistics" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgServerStatistics_ItemDataBound">
<Columns><asp:TemplateColumn /><asp:BoundColumn DataField="EngineName" /><asp:TemplateColumn><ItemTemplate><%# Eval("MemoryKPIResults.FloodPercentage") %></ItemTemplate></asp:TemplateColumn><asp:TemplateColumn><ItemTemplate><%# Eval("DiskKPIResults.FloodPercentage") %></ItemTemplate></asp:TemplateColumn></Columns>
</asp:DataGrid>
