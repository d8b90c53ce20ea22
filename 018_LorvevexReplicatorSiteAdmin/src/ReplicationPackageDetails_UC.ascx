<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationPackageDetails_UC" AutoEventWireup="false" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" %>
<asp:Label ID="LabelMessage" runat="server" />
<asp:Label ID="LabelErrorMessage" runat="server" />
<asp:ValidationSummary ID="ValSummary" runat="server" />
<asp:DataGrid ID="dgReplicationPackageDetails" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgReplicationPackageDetails_ItemDataBound" OnItemCommand="dgReplicationPackageDetails_ItemCommand">
<Columns>
<asp:BoundColumn DataField="SequenceNumber" />
<asp:BoundColumn DataField="EventTitle" />
<asp:BoundColumn DataField="EventDescription" />
<asp:BoundColumn DataField="Status" />
<asp:TemplateColumn><ItemTemplate><asp:Label ID="lblStatusMessage" runat="server" Text='<%# Eval("StatusMessage") %>' /><asp:LinkButton ID="btnErrorDetails" runat="server" Visible="false" Text='<%# Eval("StatusMessage") %>' /></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:ImageButton ID="btnEvents" runat="server" OnClick="btnEvents_OnClick" />
<asp:DataGrid ID="dgPackageConnections" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgPackageConnections_ItemDataBound">
<Columns>
<asp:HyperLinkColumn DataTextField="ServerName" DataNavigateUrlField="RemotePackageUrl" />
<asp:BoundColumn DataField="RemoteStatus" />
<asp:BoundColumn DataField="RemoteDate" />
<asp:BoundColumn DataField="RemotePackageData" />
</Columns>
</asp:DataGrid>
<asp:ImageButton ID="btnPkgConns" runat="server" OnClick="btnPkgConns_OnClick" />
<asp:DataGrid ID="dgPackageHistory" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgPackageHistory_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="HistoryEventTypeAsString" />
<asp:BoundColumn DataField="ConnectionName" />
<asp:BoundColumn DataField="PackageStatusAsString" />
<asp:BoundColumn DataField="HistoryEventDetailsString" />
<asp:BoundColumn DataField="LocalHistoryEventDate" />
<asp:BoundColumn DataField="HistoryEventCount" />
</Columns>
</asp:DataGrid>
<asp:ImageButton ID="btnPkgHistory" runat="server" OnClick="btnPkgHistory_OnClick" />
<asp:CustomValidator ID="CustomValidator1" runat="server" />
<a id="LinkAddServer" runat="server"></a>
<asp:DataGrid ID="DataGrid1" runat="server" />
<asp:Label ID="lblMapName" runat="server" />
<asp:Label ID="lblCreatedDate" runat="server" />
<asp:Label ID="lblClassification" runat="server" />
<asp:Label ID="lblDirection" runat="server" />
<asp:Label ID="lblRepGroup" runat="server" />
<asp:Label ID="lblDataState" runat="server" />
<asp:Label ID="lblLocalStatus" runat="server" />
<asp:Label ID="lblLocalState" runat="server" />
<asp:Label ID="lblStatusMessage" runat="server" />
<asp:Label ID="lblLocalStatusDate" runat="server" />
<asp:HyperLink ID="lnkRemotePackage" runat="server" />
<asp:Button ID="btnRestart" runat="server" />
<asp:Panel ID="pnlRemote" runat="server">
<asp:Label ID="lblGlobalStatus" runat="server" />
<asp:Label ID="lblGlobalStatusDate" runat="server" />
</asp:Panel>
<asp:ImageButton ID="btnAdvDebug" runat="server" OnClick="btnAdvDebug_OnClick" />
<asp:Panel ID="pnlAdvDetails" runat="server" Visible="false">
<asp:Label ID="lblPackageId" runat="server" />
<asp:Label ID="lblQueueSetName" runat="server" />
<asp:Label ID="lblReplicationMode" runat="server" />
<asp:Label ID="lblTotalPackageSize" runat="server" />
<asp:Label ID="lblTotalTransferredSize" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlAdvDebug" runat="server" Visible="false">
<asp:Label ID="lblSequenceKey" runat="server" />
<asp:Label ID="lblSequenceNumber" runat="server" />
</asp:Panel>
<asp:Label ID="lblErrorDetailsHeader" runat="server" />
<asp:Label ID="lblErrorDetails" runat="server" />
<rep:msgBox ID="mbConfirm" runat="server" />
