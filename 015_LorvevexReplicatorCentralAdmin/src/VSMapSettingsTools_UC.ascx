<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.VSMapSettingsTools_UC, Lorvevex.Replicator.CentralAdmin" %>
