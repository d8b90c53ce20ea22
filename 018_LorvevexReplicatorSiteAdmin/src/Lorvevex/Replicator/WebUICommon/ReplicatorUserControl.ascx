<%@ Control Language="C#" Inherits="Lorvevex.Replicator.WebUICommon.ReplicatorUserControl, Lorvevex.Replicator.SiteAdmin" %>
