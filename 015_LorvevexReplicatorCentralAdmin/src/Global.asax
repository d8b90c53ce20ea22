<%@ Application Inherits="Lorvevex.Replicator.CentralAdmin.Global, Lorvevex.Replicator.CentralAdmin" %>
