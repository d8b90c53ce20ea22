<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_Transfers_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DataGrid ID="dgTransfers" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgTransfers_ItemDataBound">
<Columns>
<asp:TemplateColumn><ItemTemplate><img src='<%# GetTransportDirectionImage(Eval("JobType")) %>' alt="" /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# GetConnectionName(Eval("ReplicationQueueItem")) %></ItemTemplate></asp:TemplateColumn>
<asp:BoundColumn DataField="EngineName" />
<asp:BoundColumn DataField="JobType" />
<asp:BoundColumn DataField="PercentComplete" />
<asp:BoundColumn DataField="EstimatedCompletionTimeFormated" />
<asp:BoundColumn DataField="State" />
<asp:TemplateColumn><ItemTemplate><a href='<%# GetPackageUrl(Eval("ReplicationQueueItem")) %>'><%# Eval("DisplayName") %></a></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:PlaceHolder ID="PlaceHolderNoTransfers" runat="server"><asp:Label ID="lblTransfersNoRows" runat="server" /></asp:PlaceHolder>
