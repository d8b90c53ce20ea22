<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_History_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DropDownList ID="cbTimeInterval" runat="server" OnSelectedIndexChanged="cbTimeInterval_SelectedIndexChanged" AutoPostBack="true" />
<asp:DataGrid ID="dgPublishServers" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgPublishServers_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="ID" Visible="false" />
<asp:TemplateColumn><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, null, null) %>'><%# Eval("Url") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><asp:Image ID="imgEnabled" runat="server" /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("PackageProcessingStats.LocalOutboundLastPackage") %></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Active"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Outbound", "Active") %>'><%# Eval("PackageProcessingStats.OutboundActivePackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Completed"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Outbound", "Completed") %>'><%# Eval("PackageProcessingStats.OutboundCompletedPackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Warning"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Outbound", "Warning") %>'><%# Eval("PackageProcessingStats.OutboundWarningPackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Error"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Outbound", "Error") %>'><%# Eval("PackageProcessingStats.OutboundErrorPackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("PackageProcessingStats.LocalInboundLastPackage") %></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Active"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Inbound", "Active") %>'><%# Eval("PackageProcessingStats.InboundActivePackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Completed"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Inbound", "Completed") %>'><%# Eval("PackageProcessingStats.InboundCompletedPackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Warning"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Inbound", "Warning") %>'><%# Eval("PackageProcessingStats.InboundWarningPackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Error"><ItemTemplate><a href='<%# GetMonitorUrl(Container.DataItem, "Inbound", "Error") %>'><%# Eval("PackageProcessingStats.InboundErrorPackageCount") %></a></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("PackageProcessingStats.InboundConflictPackageCount") %></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:Label ID="lblConnectionsTotalsSince" runat="server" />
<asp:DataGrid ID="dgConnections" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgConnections_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="ServerID" Visible="false" />
<asp:TemplateColumn><ItemTemplate><%# Eval("PublishServer.Url") %></ItemTemplate></asp:TemplateColumn>
<asp:BoundColumn DataField="Name" />
<asp:TemplateColumn><ItemTemplate><%# Eval("Stats.LastPackageProcessingTime") %></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("Stats.LifeTimeTotalTransferredSizeProcessedOutboundAsMB", "{0:0.00}") %></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("Stats.LifeTimeTotalTransferredSizeProcessedInboundAsMB", "{0:0.00}") %></ItemTemplate></asp:TemplateColumn>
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
