<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationRules_UC, Lorvevex.Replicator.SiteAdmin" %>
