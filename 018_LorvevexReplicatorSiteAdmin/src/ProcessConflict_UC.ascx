<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ProcessConflict_UC, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
