<%@ WebService Language="C#" Class="Lorvevex.Replicator.WebService.ReplicationHandler, Lorvevex.Replicator.WebService" %>
