/*
 * Runs one setup step per run, chosen by the first command-line argument, against the local farm
 * through the replicator classes and the SharePoint object model. The steps build on each other.
 * enable creates or reuses a publish server for each web application, and connect and map then
 * work only on the first publish server in the collection. additem writes a list item that
 * replication can carry. Each step opens and disposes its own Replicator, and Main returns 1 after
 * printing any exception, such as a missing argument or a port that Convert.ToInt32 rejects.
 */
using System;
using Brabefen.Entities;
using Brabefen.Replicator;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

/// <summary>
/// Sets up one stand-in farm (the SPSTUB_* settings of the environment) the way the Central
/// Administration pages' handlers do it, with the product's own classes:
///   enable                       each web application replication enabled (the configuration wizard's ReplicatorSetupHelper), and a list "Shared" in its root web
///   connect NAME HOST PORT USER PASSWORD   a BITS connection of the first web application to a remote one (ConfigConnection.savePage)
///   map LISTURL                  a map family of that list, replicated to the connection (AddMapFamily, ConfigureMap.savePage)
///   additem LISTURL TITLE        a user adding an item to the list (the farm's object model)
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            switch (args[0])
            {
                case "enable": enable(); break;
                case "connect": connect(args[1], args[2], Convert.ToInt32(args[3]), args[4], args[5]); break;
                case "map": map(args[1]); break;
                case "additem": addItem(args[1], args[2]); break;
                default: throw new ArgumentException("unknown step " + args[0]);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    private static void enable()
    {
        SPFarm.Local.Provision();
        using (Replicator replicator = new Replicator())
        {
            // The wizard's farm settings (Deployment): the farm id the local farm's KPI sets are read by.
            replicator.FarmID = SPFarm.Local.Id;
            replicator.UpdateFarmID();
            foreach (SPWebApplication app in SPWebService.ContentService.WebApplications)
            {
                using (SPSite site = new SPSite(app.GetResponseUri(SPUrlZone.Default).ToString()))
                {
                    // TryGetList returns null when no list has that title, so running enable again
                    // adds no second "Shared" list.
                    if (site.RootWeb.Lists.TryGetList("Shared") == null)
                        site.RootWeb.Lists.Add("Shared", "", SPListTemplateType.GenericList);
                }
                PublishServer publishServer = null;
                // A lookup that throws ReplicatorException counts as no publish server yet, so the
                // web application is added only once and is reused on later runs.
                try { publishServer = replicator.PublishServers.GetPublishServerByID(app.Id); } catch (ReplicatorException) { }
                if (publishServer == null)
                    publishServer = replicator.PublishServers.Add(app);
                // The configuration wizard's step (ReplicatorSetupHelper).
                SPPublishServer publisher = (SPPublishServer)publishServer;
                publisher.Enabled = true;
                // DeploySolutions is false only for this Update call and is set back to true right
                // after it, so the object is left with true once the settings are saved.
                publisher.DeploySolutions = false;
                publisher.Update();
                publisher.DeploySolutions = true;
                Console.WriteLine("{0} {1} replication enabled", app.GetResponseUri(SPUrlZone.Default), app.Id);
            }
        }
    }

    private static PublishServer firstPublishServer(Replicator replicator)
    {
        // Index 0 is whichever publish server the collection lists first, so connect and map
        // depend on enable having added at least one.
        return replicator.PublishServers[0];
    }

    private static void connect(string name, string host, int port, string user, string password)
    {
        using (Replicator replicator = new Replicator())
        {
            PublishServer publishServer = firstPublishServer(replicator);
            Server server = publishServer.Servers.Add();
            server.Name = name;
            server.Transport = Server.TransportMode.BITS;
            server.Protocol = "HTTP";
            server.Address = host;
            server.Port = port;
            server.Domain = Environment.MachineName;
            server.UserName = user;
            server.Password = password;
            try
            {
                server.Update();
            }
            catch (Exception ex)
            {
                // The page offers "add anyway" (RemoteTestFailed) and then saves without the test.
                Console.WriteLine("remote test failed, added anyway: " + ex.Message);
                server.UpdateWithoutRemoteTest();
            }
            // Reuses the server's first transport configuration when it has one, otherwise adds a
            // BITS one.
            Brabefen.Replicator.Transports.TransportConfiguration tc = server.Transports.Count > 0 ? server.Transports[0] : server.Transports.Add(Brabefen.Replicator.Transports.Interfaces.TransportMode.BITS);
            // Read from the server after it was saved above. The BITS settings below repeat the
            // server's own address, port, protocol, domain and credentials, and the second
            // UpdateWithoutRemoteTest saves them without another remote test.
            tc.RemoteVirtualServerID = server.RemoteVirtualServerID;
            var bits = (Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration;
            bits.Address = host;
            bits.Port = port;
            bits.Protocol = "HTTP";
            bits.Domain = server.Domain;
            bits.UserName = user;
            bits.Password = password;
            server.UpdateWithoutRemoteTest();
            ReplicationGroup group = publishServer.ReplicationGroups.DefaultReplicationGroup;
            // The Contains check keeps the server from being added twice to the default
            // replication group.
            if (!group.Members.Contains(server)) group.Members.Add(server).Update();
            Console.WriteLine("connection {0} to {1}:{2}, remote web application {3}", name, host, port, server.RemoteVirtualServerID);
        }
    }

    private static void map(string listUrl)
    {
        using (Replicator replicator = new Replicator())
        {
            PublishServer publishServer = firstPublishServer(replicator);
            IEntity list = publishServer.Connection.FetchEntityByURL(null, listUrl, Brabefen.Entities.LogicalContainerType.List, true);
            ReplicationMapFamily family = (ReplicationMapFamily)publishServer.AllReplicationMapFamilies.Add(list);
            family.Name = "Shared";
            family.Enabled = true;
            family.ReplicationGroup = publishServer.ReplicationGroups.DefaultReplicationGroup;
            // The family is saved here, before its root map is read and configured below.
            family.Update(false);

            ReplicationMap map = (ReplicationMap)family.RootReplicationMap;
            map.Enabled = true;
            map.FullReplication = true;
            foreach (Server server in publishServer.Servers)
            {
                // Reuses the map's existing entry for each connection or adds one. Either way,
                // every server of the publish server ends up with an enabled entry pointing at the
                // map owner's URL.
                ReplicationMapServer mapServer = map.Servers.Contains(server) ? map.Servers.GetReplicationMapServerByServerID(server.ServerID) : map.Servers.Add(server, false);
                mapServer.Enabled = true;
                mapServer.CustomBound = false;
                mapServer.URL = map.MapOwner.Url;
            }
            family.SystemUpdate(true);
            family.UpdateModifiedDate();
            Console.WriteLine("map family {0} of {1}", family.Id, listUrl);
        }
    }

    private static void addItem(string listUrl, string title)
    {
        using (SPSite site = new SPSite(listUrl))
        using (SPWeb web = site.OpenWeb())
        {
            // GetList takes the server-relative path, so for a list URL ending in /Lists/Shared it
            // gets /Lists/Shared. The site collection itself is picked by SPSite from the full
            // URL.
            SPList list = web.GetList(new Uri(listUrl).AbsolutePath);
            SPListItem item = list.Items.Add();
            item["Title"] = title;
            item.Update();
            // item.ID is read after Update, which is the call that saves the new item.
            Console.WriteLine("item {0} added to {1}", item.ID, listUrl);
        }
    }
}
