<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_WorkItems_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DataGrid ID="dgEngines" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgEngines_ItemDataBound">
<Columns>
<asp:TemplateColumn><ItemTemplate><%# Eval("Name") %></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><asp:Image ID="imgEnabled" runat="server" /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn />
<asp:TemplateColumn><ItemTemplate><%# GetEngineRoles(Eval("UtilityEngine")) %></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:PlaceHolder ID="PlaceHolderNoEngines" runat="server"><asp:Label ID="lblEnginesNoRows" runat="server" /></asp:PlaceHolder>
<asp:DataGrid ID="dgWorkItems" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgWorkItems_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="WorkItemType" />
<asp:BoundColumn DataField="Scope" />
<asp:TemplateColumn><ItemTemplate><%# GetMapfamilyName(Eval("ReplicationMapFamily")) %></ItemTemplate></asp:TemplateColumn>
<asp:BoundColumn DataField="CreatedTime" />
<asp:BoundColumn DataField="EngineName" />
<asp:TemplateColumn />
<asp:TemplateColumn />
<asp:BoundColumn DataField="PackageSequenceKey" />
<asp:TemplateColumn />
</Columns>
</asp:DataGrid>
<asp:PlaceHolder ID="PlaceHolderNoWorkItems" runat="server"><asp:Label ID="lblWorkItemsNoRows" runat="server" /></asp:PlaceHolder>
