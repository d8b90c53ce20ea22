using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Lorvevex.Replicator.Serialization;
using Microsoft.ApplicationBlocks.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Npgsql;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>
    /// A web part page replicated on the engine's WSS 3.0 stand-in farm, whose configuration
    /// database is the engine fixture's replicator database (with the supported web parts its
    /// schema script ships).
    /// </summary>
    [Collection("Engine")]
    public class WebPartPageJobTests
    {
        /// <summary>
        /// The farm's replicator database; SQL Server's check for it (master..sysdatabases) is
        /// answered from PostgreSQL's pg_database.
        /// </summary>
        private class FarmReplicatorDatabase : Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabaseConfig
        {
            public FarmReplicatorDatabase() : base("127.0.0.1", EngineDatabaseFixture.ConfigDatabaseName, false) { }

            public override bool DatabaseExists
            {
                get { return DataAccessDatabase.adminScalar("SELECT count(*) FROM pg_database WHERE datname = @name", this.Name.ToLowerInvariant()) > 0; }
            }
        }

        /// <summary>
        /// What an operation asks of the event it runs for: the publish server's connection; no
        /// settings, locks or list remapping.
        /// </summary>
        private class PageEventHost : IEntityOperationHost
        {
            public PageEventHost(IConnection Connection) { this.Connection = Connection; }
            public IConnection Connection { get; private set; }
            public string RootUrl { get { return null; } }
            public string SourceData { get { return string.Empty; } }
            public bool AllowQueueEvents { get; set; }
            public bool ReMapUserToContainerOwner { get; set; }
            public void SetLockPoint(IEntity LockParent) { }
            public void LockEntity(int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded) { }
            public void LockEntity(Guid? LockOwnerId, int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, string RepositoryId) { }
            public void Unlock() { }
            public void Unlock(Guid OwnerId) { }
            public bool TestSetting(string SettingsContainerName, string SettingName) { return false; }
            public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName) { return DefaultState; }
            public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName, out object SettingValue) { SettingValue = null; return DefaultState; }
            public T GetConfiguration<T>(string ConfigKey) { return default(T); }
            public void AddEvent(IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueuesetName, Guid ClassificationId) { }
            public bool ContainsEvent(Guid EventGroup, int EventId) { return false; }
            public string GetRemappedEntityName(string EntityName) { return EntityName; }
            public byte[] GetData(string Id) { return null; }
            public void GetData(string Id, string FileDestination) { }
            public void PutData(string Id, string ItemFileName, Stream DataStream, bool ZipCompressed, short CompressionLevel) { }
            public void MarkStatus(Status Status, string StatusMessage) { }
            public bool IsFeatureLicensed(int FeatureId) { return false; }
        }

        public WebPartPageJobTests(EngineDatabaseFixture Fixture) { }

        private static ReplicatorWebEntity rootWebEntity(SPSite Site)
        {
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), Site);
            ReplicatorWebEntity webEntity = new ReplicatorWebEntity();
            webEntity.SetSPWeb(siteEntity, Site.RootWeb);
            return webEntity;
        }

        /// <summary>
        /// Past the look-and-feel licence check (SharepointLookAndFeelSupport), as the web part
        /// page update event's controller runs it: the page is filled on the source web, travels
        /// in the package's binary form, is found on the target web and updated there. The
        /// connection finds the Bamboo tree view's handler through the SupportedWebParts rows; the
        /// handler points the part written on the target at the target's list and view.
        /// </summary>
        [Fact]
        public void VendorPartIsPointedAtTheTargetListByTheHandlerItsSupportedWebPartRowNames()
        {
            // SharePoint 2007 keeps a part's list view settings in its content database, where the
            // replicator's hook procedure reads them for every part it fills. The farm's content
            // database is played by a database holding that hook alone, answering that the
            // vendor part has none (no host rows are rebuilt).
            string contentDatabase = "lorvevex_wpcontent_" + System.Diagnostics.Process.GetCurrentProcess().Id;
            Environment.SetEnvironmentVariable("SPSTUB_CONTENTDATABASENAME", contentDatabase);
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            Environment.SetEnvironmentVariable("SPSTUB_CONTENTDATABASENAME", null);
            contentDatabase = app.ContentDatabases[0].Name.ToLowerInvariant();
            DataAccessDatabase.adminScalar("DROP DATABASE IF EXISTS " + contentDatabase + " WITH (FORCE)", null);
            DataAccessDatabase.adminScalar("CREATE DATABASE " + contentDatabase, null);
            using (Lorvevex.Common.Databases.Database content = new Lorvevex.Common.Databases.Database(contentDatabase, "127.0.0.1", false, 120))
            {
                SqlHelper.ExecuteNonQuery(content.Connection, CommandType.Text,
                    "CREATE FUNCTION proc_LorvevexPresentationPublisherGetWebPartProperties(p_siteid uuid, p_webpartid uuid, p_level integer) " +
                    "RETURNS TABLE (SiteID uuid, WebPartID uuid, BaseViewID integer, View text, ZoneID text, PartOrder integer, UserID integer, Flags integer, Level integer) " +
                    "AS $$ SELECT NULL::uuid, NULL::uuid, NULL::integer, NULL::text, NULL::text, NULL::integer, NULL::integer, NULL::integer, NULL::integer WHERE false $$ LANGUAGE sql");
            }
            try
            {
                SPSite source = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
                SPSite target = app.Sites.Add("/sites/target", "DOMAIN\\owner", "owner@example.org");
                SPList sourceList = source.RootWeb.Lists[source.RootWeb.Lists.Add("Tasks", "", SPListTemplateType.Tasks)];
                SPList targetList = target.RootWeb.Lists[target.RootWeb.Lists.Add("Tasks", "", SPListTemplateType.Tasks)];
                global::Bamboo.WebParts.TreeView part = new global::Bamboo.WebParts.TreeView
                {
                    ListName = "Tasks", ListGuid = sourceList.ID.ToString(),
                    ViewName = sourceList.DefaultView.Title, ViewGuid = sourceList.DefaultView.ID.ToString(),
                    SelectedViewsName = sourceList.DefaultView.Title + ";", SelectedViewsGUID = sourceList.DefaultView.ID + ";"
                };
                source.RootWeb.GetFile("default.aspx").GetLimitedWebPartManager(PersonalizationScope.Shared).AddWebPart(part, "Main", 0);

                // The web application's publish server, as the replicator reads it from its database.
                Replicator replicator = new Replicator();
                FarmReplicatorDatabase database = new FarmReplicatorDatabase();
                SqlHelper.ExecuteNonQuery(database.Connection, CommandType.Text,
                    "INSERT INTO PublishServers (VirtualServerID, RemoteID, Name, Enabled, ScheduleMilliseconds, TypeName, AssemblyName) VALUES (@Id, @Remote, @Name, true, 10000, @Type, @Assembly)",
                    new SqlParameter("@Id", app.Id), new SqlParameter("@Remote", Guid.NewGuid()), new SqlParameter("@Name", app.Name),
                    new SqlParameter("@Type", PublishServer.PUBLISHSERVER_WSS30_TYPE_NAME), new SqlParameter("@Assembly", PublishServer.PUBLISHSERVER_WSS30_ASSEMBLY_NAME));
                PublishServerCollection publishServers = new PublishServerCollection(replicator, database, null);
                publishServers.Refresh();
                PageEventHost host = new PageEventHost(publishServers.GetPublishServerByID(app.Id).Connection);

                WebPartPageEntity page = new WebPartPageEntity();
                page.SetWebPartPageFile(rootWebEntity(source), source.RootWeb.GetFile("default.aspx"), WebPartPageEntity.PresentationType.Page);
                WebPartPageOperations.Create(host).FillEntity(page, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);

                MemoryStream package = new MemoryStream();
                ReplicationBinaryFormatter.Create().Serialize(package, page);
                package.Position = 0;
                WebPartPageEntity sent = (WebPartPageEntity)ReplicationBinaryFormatter.Create().Deserialize(package);
                WebPartPageEntity old = new WebPartPageEntity { WebRelativeUrl = sent.WebRelativeUrl, FileName = sent.FileName, DirName = sent.DirName };
                WebPartPageOperations operations = WebPartPageOperations.Create(host);
                IEntity targetPage = operations.FindEntity(rootWebEntity(target), old, sent);
                operations.UpdateEntity(old, sent, targetPage, false);

                SPLimitedWebPartCollection written = target.RootWeb.GetFile("default.aspx").GetLimitedWebPartManager(PersonalizationScope.Shared).WebParts;
                global::Bamboo.WebParts.TreeView applied = (global::Bamboo.WebParts.TreeView)Assert.Single(written);
                Assert.Equal(targetList.ID.ToString(), applied.ListGuid);
                Assert.Equal(targetList.DefaultView.ID.ToString(), applied.ViewGuid);
            }
            finally
            {
                // The row holds only the columns this job reads: the engine's KPI job reads them all.
                SqlHelper.ExecuteNonQuery(new FarmReplicatorDatabase().Connection, CommandType.Text, "DELETE FROM PublishServers WHERE VirtualServerID = @Id", new SqlParameter("@Id", app.Id));
                NpgsqlConnection.ClearAllPools();
                DataAccessDatabase.adminScalar("DROP DATABASE IF EXISTS " + contentDatabase + " WITH (FORCE)", null);
            }
        }
    }
}
