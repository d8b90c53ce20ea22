<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_Packages_UC, Lorvevex.Replicator.CentralAdmin" %>
