<%@ Application Inherits="Lorvevex.Replicator.SiteAdmin.Global, Lorvevex.Replicator.SiteAdmin" %>
