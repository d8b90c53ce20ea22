<%@ WebService Language="C#" Class="Lorvevex.Replicator.WebService.AdaptiveHandler, Lorvevex.Replicator.WebService" %>
