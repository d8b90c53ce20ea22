/*
 * Declares the calls to a monitoring endpoint that look up or create the application, feed, farm,
 * group and service records, and that post KPI results. No login step is declared, so every call
 * carries the endpoint URL, user name and password itself. Each record kind has Retrieve and
 * Create calls. Farms can also be listed, or found by CentralAdminURL or by id. CreateGroup takes
 * a farm id and CreateService a group id, which places services under groups and groups under
 * farms. UpdateKpi sends a result set for one service entity.
 */
using System;
using System.Collections.Generic;
using Brabefen.KPI.Resultant;

namespace Brabefen.Replicator.Interfaces.Monitor
{
    public interface IMonitorConnection
    {
        /// <summary>
        /// Gives only a yes or no for the credentials, so callers can test them before making the
        /// lookup and create calls.
        /// </summary>
        bool CanAuthenticateToMonitor(string AuthenticationEndpointURL, string UserName, string Password);
        IApplicationEntity RetrieveApplication(string AuthenticationEndpointURL, string UserName, string Password, Guid ApplicationId);
        IApplicationEntity CreateApplication(string AuthenticationEndpointURL, string UserName, string Password, Guid ApplicationId, String ApplicationName);
        IFeedEntity RetrieveFeed(string AuthenticationEndpointURL, string UserName, string Password, String NaturalKey);
        IFeedEntity CreateFeed(string AuthenticationEndpointURL, string UserName, string Password, String Name, String Source, String Description, String NaturalKey);
        List<IFarmEntity> RetrieveFarms(string AuthenticationEndpointURL, string UserName, string Password);
        IFarmEntity RetrieveFarm(string AuthenticationEndpointURL, string UserName, string Password, string CentralAdminURL);
        IFarmEntity RetrieveFarmByFarmID(string AuthenticationEndpointURL, string UserName, string Password, Guid FarmID);
        IFarmEntity CreateFarm(string AuthenticationEndpointURL, string UserName, string Password, String FarmFriendlyName, String FarmName, Guid FarmId, String CentralAdminURL, String TopologyServerName, String SPProductName, String SPVersion, String SPBuild, String ConfigDBName, String ConfigDBPhysicalMachine);
        IGroupEntity RetrieveGroup(string AuthenticationEndpointURL, string UserName, string Password, String NaturalKey);
        IGroupEntity RetrieveGroupByName(string AuthenticationEndpointURL, string UserName, string Password, String Name);
        IGroupEntity CreateGroup(string AuthenticationEndpointURL, string UserName, string Password, Guid GroupID, String Name, Guid FarmID);
        IServiceEntity RetrieveService(string AuthenticationEndpointURL, string UserName, string Password, String NaturalKey);
        IServiceEntity RetrieveServiceByName(string AuthenticationEndpointURL, string UserName, string Password, String Name);
        IServiceEntity CreateService(string AuthenticationEndpointURL, string UserName, string Password, Guid ServiceID, String Name, Guid GroupID);
        void UpdateKpi(string AuthenticationEndpointURL, string UserName, string Password, KPIResultantSet KPIResults, IServiceEntity ServiceEntity);
    }
}
