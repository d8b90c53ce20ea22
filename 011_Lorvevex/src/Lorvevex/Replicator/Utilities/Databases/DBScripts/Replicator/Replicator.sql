-- The replicator database (configuration and per content database) for PostgreSQL.
-- One function per stored procedure name the code calls; arguments are named p_<parameter> and
-- are bound by name (or, for SqlHelper.CreateCommand, by position) by the SqlHelper stand-in.
-- Batches are separated by lines holding only GO, as Database.getSQLScripts splits them.
CREATE EXTENSION IF NOT EXISTS pgcrypto;
GO
-- T-SQL's GETUTCDATE(), which the product's own statements use.
CREATE OR REPLACE FUNCTION getutcdate() RETURNS timestamp AS $$ SELECT (now() AT TIME ZONE 'utc')::timestamp $$ LANGUAGE sql STABLE;
GO
CREATE TABLE PublishServers (
    "archiveeventlogconfiguration" text,
    "archiveeventloggingtype" integer,
    "assemblyname" text,
    "cachedirectorysize" real,
    "cachepath" text,
    "captureevents" boolean,
    "cleareventlogintervaltype" integer,
    "configuration" text,
    "defaultpackagefileformat" smallint,
    "enabled" boolean,
    "exportdirectorysize" real,
    "importdirectorysize" real,
    "lastdirectorysizerefreshtime" timestamp,
    "lastprocesstime" timestamp,
    "maintenanceinterval" integer,
    "manualstatuspagerefresh" boolean,
    "maxreplicatedeventsdays" integer,
    "maxreplicatedeventslogs" integer,
    "name" text,
    "packagedatapath" text,
    "passphrase" text,
    "processqueueitems" boolean,
    "rdccacheenabled" boolean,
    "rdcdynamiccacheenabled" boolean,
    "remapdomain" boolean,
    "remapdomainname" text,
    "remapuserlookup" boolean,
    "remapusertositeowner" boolean,
    "remoteexportpath" boolean,
    "remoteid" uuid,
    "remotepassword" text,
    "remoteusername" text,
    "rootcontainerurl" text,
    "schedulemilliseconds" integer,
    "transportpriority" integer,
    "typename" text,
    "virtualserverid" uuid,
    "rdccachelocks" text,
    PRIMARY KEY ("virtualserverid")
);
GO
CREATE TABLE Servers (
    "actualspeed" integer,
    "address" text,
    "assemblyname" text,
    "captureevents" boolean,
    "compressionscheme" smallint,
    "configuration" text,
    "conflictprocessing" smallint,
    "domain" text,
    "emailoriginaluser" boolean,
    "emailsiteadmins" boolean,
    "emailspecificusers" boolean,
    "emailspecificusersemailaddresses" text,
    "emailupdateuser" boolean,
    "enableinbound" boolean,
    "enableoutbound" boolean,
    "enablepauseconnection" boolean,
    "expectedspeed" integer,
    "ignoreremoteservervalidation" boolean,
    "kerberos" boolean,
    -- insertServer leaves it out: none yet, as a new connection reads it (SqlDateTime.MinValue).
    "lastpackageprocessingtime" timestamp DEFAULT '1753-01-01',
    "lastprocesstime" timestamp,
    "maxretrycount" smallint,
    "maxretrycountbeforepause" smallint,
    "name" text,
    "packagepassword" text,
    "passphrase" text,
    "password" text,
    "pauseduration" smallint,
    "pauseretriesuntiltime" timestamp DEFAULT '1753-01-01',
    "port" integer,
    "priority" integer,
    "protocol" text,
    "rdcsizethreshold" real,
    "rdcversion" integer,
    "remotevirtualserverid" uuid,
    "replicationmode" integer,
    "replicatorversion" text,
    "secondarypassword" text,
    "secondaryurl" text,
    "secondaryusername" text,
    "serverid" integer,
    "status" smallint,
    "transport" smallint,
    "transportpriority" integer,
    "typename" text,
    "username" text,
    "verbosity" smallint,
    "version" text,
    "virtualserverid" uuid,
    "pauseduntil" timestamp,
    PRIMARY KEY ("virtualserverid", "serverid")
);
GO
CREATE TABLE ServerBindings (
    "boundserverid" integer,
    "virtualserverid" uuid,
    "serverid" integer,
    PRIMARY KEY ("virtualserverid", "serverid", "boundserverid")
);
GO
CREATE TABLE ReplicationMapFamilies (
    "anchorrepositoryid" text,
    "author" text,
    "classificationid" uuid,
    "created" timestamp,
    "creationvirtualserverid" uuid,
    "editpermissions" integer,
    "editor" text,
    "enabled" boolean,
    "hidden" boolean,
    "ispaused" boolean,
    "lasteventrowadded" timestamp,
    "lastprocesstime" timestamp,
    "localfamilyid" uuid,
    "manualreplicationpending" boolean,
    "manualreplicationpendingdateset" timestamp,
    "masterfamily" boolean,
    "maxeventcount" integer,
    "modified" timestamp,
    "name" text,
    "packagefileformat" integer,
    "parentenabled" boolean,
    "replicationgroupid" uuid,
    "replicationgroupname" text,
    "replicationmapfamilyid" uuid,
    "replicationschedule" integer,
    "runrulesoncreationwaonly" boolean,
    "scheduletype" integer,
    "siteid" uuid,
    "type" integer,
    "viewpermissions" integer,
    "virtualserverid" uuid,
    "webid" uuid,
    PRIMARY KEY ("localfamilyid")
);
GO
CREATE TABLE ReplicationObjects (
    "anchorrepositoryid" text,
    "author" text,
    "classificationid" uuid,
    "columnmatching" boolean,
    "created" timestamp,
    "editor" text,
    "enabled" boolean,
    "eventsettings" text,
    "fullreplication" boolean,
    "inheritparentsettings" boolean,
    "inheritancereplicationmapid" uuid,
    "initialreplicationperformed" boolean,
    "listremapid" uuid,
    "localfamilyid" uuid,
    "maptemplateid" uuid,
    "modified" timestamp,
    "originalmaplocation" text,
    "originalmapserverid" uuid,
    "originalmapservername" text,
    "replicatealllists" boolean,
    "replicationmapfamilyid" uuid,
    "replicationobjectid" uuid,
    "siteid" uuid,
    "type" integer,
    "virtualserverid" uuid,
    "webid" uuid,
    "webtemplate" integer,
    PRIMARY KEY ("localfamilyid", "replicationobjectid")
);
GO
CREATE TABLE ReplicationObjectEvents (
    "event" integer,
    "eventgroupid" uuid,
    "eventtype" integer,
    "localfamilyid" uuid,
    "replicationobjectid" uuid,
    "virtualserverid" uuid,
    PRIMARY KEY ("localfamilyid", "replicationobjectid", "eventgroupid", "event")
);
GO
CREATE TABLE ReplicationObjectLists (
    "listid" uuid,
    "localfamilyid" uuid,
    "relinkforms" boolean,
    "replicate" boolean,
    "replicatedoctemplate" boolean,
    "replicationobjectid" uuid,
    "title" text,
    "virtualserverid" uuid,
    PRIMARY KEY ("localfamilyid", "replicationobjectid", "listid")
);
GO
CREATE TABLE ReplicationObjectServers (
    "absolutebinding" boolean,
    "enabled" boolean,
    "localfamilyid" uuid,
    "name" text,
    "replicationobjectid" uuid,
    "replicationobjectserverid" uuid,
    "serverid" integer,
    "siteid" uuid,
    "status" integer,
    "url" text,
    "virtualserverid" uuid,
    "webid" uuid,
    "webtitle" text,
    PRIMARY KEY ("replicationobjectserverid")
);
GO
CREATE TABLE ReplicationGroups (
    "allowcustombinding" boolean,
    "autoaddtonewconnections" boolean,
    "autoenabletwoway" boolean,
    "defaultgroup" boolean,
    "mode" integer,
    "name" text,
    "replicationgroupid" uuid,
    "templateserverid" integer,
    "virtualserverid" uuid,
    PRIMARY KEY ("virtualserverid", "replicationgroupid")
);
GO
CREATE TABLE ReplicationGroupMembership (
    "replicationgroupid" uuid,
    "serverid" integer,
    "virtualserverid" uuid,
    PRIMARY KEY ("virtualserverid", "replicationgroupid", "serverid")
);
GO
CREATE TABLE ReplicationPackages (
    -- The columns insertReplicationPackage leaves out start as a new package reads them.
    "adaptive" boolean,
    "bitbucketdata" boolean,
    "classificationid" uuid,
    "conflictcount" integer,
    "connectionsupdated" boolean DEFAULT false,
    "connectionsupdateddate" timestamp DEFAULT '1753-01-01',
    "createddate" timestamp,
    "datastate" integer,
    "deleted" boolean DEFAULT false,
    "destinationurl" text,
    "direction" integer,
    "eventcount" integer,
    "eventslocation" text,
    "familyid" uuid,
    "forceadded" boolean,
    "groupname" text,
    "localfamilyid" uuid,
    "mapname" text,
    "maptype" integer,
    "modified" timestamp DEFAULT '1753-01-01',
    "neededdatastate" smallint,
    "needsattention" boolean DEFAULT false,
    "needsattentiondate" timestamp DEFAULT '1753-01-01',
    "originalvirtualserverid" uuid,
    "packageid" uuid,
    "prevpackageid" uuid,
    "prevsequencenumber" bigint,
    "processingqueueitemid" uuid DEFAULT '00000000-0000-0000-0000-000000000000',
    "processingreplicationengine" text DEFAULT '',
    "processingstarttime" timestamp DEFAULT '1753-01-01',
    "queueitemcount" integer,
    "queuesetname" text,
    "replicationobjectid" uuid,
    "repositoryid" text,
    "sequencekey" text,
    "sequencenumber" bigint,
    "siteid" uuid,
    "sourceserverid" integer,
    "specificserver" text,
    "specificserverset" boolean,
    "state" integer,
    "statechangesequencenumber" bigint DEFAULT 0,
    "statedate" timestamp,
    "status" integer,
    "statusmessage" text,
    "targetid" uuid,
    "virtualserverid" uuid,
    "webid" uuid,
    PRIMARY KEY ("packageid", "virtualserverid")
);
GO
CREATE TABLE ReplicationPackageEvents (
    "description" text,
    "errordetails" text,
    "event" integer,
    "eventid" uuid,
    "origineventcapturetime" timestamp,
    "origineventid" uuid,
    "originwebapplication" text,
    "packageid" uuid,
    "retrycount" integer,
    "retrystartdate" timestamp,
    "sequencenumber" bigint,
    "status" integer,
    "statusdate" timestamp,
    "statusmessage" text,
    "subevent" integer,
    "virtualserverid" uuid,
    PRIMARY KEY ("eventid", "packageid", "virtualserverid")
);
GO
CREATE TABLE ReplicationQueueItems (
    "accepteddate" timestamp,
    "applieddate" timestamp,
    "applyingdate" timestamp,
    "bitsjobid" uuid,
    "bitsjobtype" integer,
    "bitstimeremaining" integer DEFAULT 0,
    "containsconflict" boolean,
    "createddate" timestamp,
    "currentsize" bigint DEFAULT 0,
    "downloadcompletiondate" timestamp,
    "downloadstarteddate" timestamp,
    "enginename" text,
    "eventcount" integer,
    "existingstatusdate" timestamp,
    "filecrc" bigint,
    "filename" text,
    "id" uuid,
    "ignoreerrorevents" boolean,
    "logicaldirection" integer,
    "name" text,
    "packageid" uuid,
    "packagelocation" text,
    "packagesequencekey" text,
    "packagesequencenumber" bigint,
    "percenttransfer" smallint DEFAULT 0,
    "priority" integer,
    "queuesetname" text,
    "replicationdirection" integer,
    "replicationmapfamilyid" uuid,
    "replicationmapid" uuid,
    "retrycount" smallint,
    "serializationdate" timestamp,
    "serverid" integer,
    "siteid" uuid,
    "state" integer,
    "status" integer,
    "statusdate" timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    "statusmessage" text,
    "totalpackagesize" bigint,
    "totaltransferredsize" bigint DEFAULT 0,
    "virtualserverid" uuid,
    "webid" uuid,
    "adapterserverid" integer,
    "notified" boolean,
    PRIMARY KEY ("id")
);
GO
CREATE TABLE SharePointEvents (
    "classificationid" uuid,
    "event" integer,
    "eventid" uuid,
    "folderpath" text,
    "listid" uuid,
    "listtemplatetype" integer,
    "packageformats" text,
    "parentrepositoryid" text,
    "preprocessingrequired" boolean,
    "replicationobjectid" uuid,
    "repositoryid" text,
    "requireshooks" boolean,
    "siteid" uuid,
    "sourcedata" text,
    "specificserver" text,
    "subevent" integer,
    "webid" uuid,
    "specificlocalmapfamilyid" uuid,
    "virtualserverid" uuid,
    "websitetemplateid" integer,
    "listbasetype" integer,
    "itemid" integer,
    "itemguid" uuid,
    "itemname" text,
    "lockguid" uuid,
    "lockstring" text,
    "description" text,
    "userid" text,
    "modifeddate" timestamp,
    "previousmodifieddate" timestamp,
    "size" integer,
    "replaceifexists" boolean,
    "addifexsts" boolean,
    "listtitle" text,
    "parentlistid" text,
    "parentlistitemid" text,
    "createddate" timestamp,
    "forceadd" boolean,
    "version" text,
    "cascadeevent" boolean,
    "queuesetname" text,
    "eventsettings" text,
    "sequencekey" text,
    "previousname" text,
    "targetid" text,
    "oldentity" text,
    "localfamilyid" uuid,
    "processed" boolean,
    "processeddatetime" timestamp,
    "sourceserverid" integer,
    "origineventid" uuid,
    "origineventcapturetime" timestamp,
    "originwebapplication" text,
    "hooklocation" integer,
    "existingeventid" uuid,
    PRIMARY KEY ("eventid")
);
GO
CREATE TABLE SharePointEventRules (
    "eventid" uuid,
    "ruleactionname" text,
    "ruleactionproviderid" uuid,
    "ruleid" uuid,
    "rulename" text,
    "rulestatusmessage" text,
    "sequencenumber" bigint,
    PRIMARY KEY ("eventid", "sequencenumber")
);
GO
CREATE TABLE Rules (
    "action" smallint,
    "actionstate" bytea,
    "checkpreviousversion" boolean,
    "conditionstate" bytea,
    "description" text,
    "enabled" boolean,
    "itemtype" integer,
    "localfamilyid" uuid,
    "mode" integer,
    "name" text,
    "ownerid" uuid,
    "processlocation" smallint,
    "ruleid" uuid,
    "ruleorder" integer,
    "scope" integer,
    "selectedservers" text,
    "serverfilter" smallint,
    "virtualserverid" uuid,
    PRIMARY KEY ("ruleid")
);
GO
CREATE TABLE RuleProviders (
    "assemblyname" text,
    "classname" text,
    "mode" integer,
    "name" text,
    "processlocation" smallint,
    "providerid" uuid,
    "providertype" integer,
    "scope" integer,
    "uiorder" integer,
    "usercontrolname" text,
    "virtualserverid" uuid,
    PRIMARY KEY ("providerid")
);
GO
CREATE TABLE Classifications (
    "defaultclassification" boolean,
    "id" bigint,
    "internalid" uuid,
    "name" text,
    "queuenumber" integer,
    "usesecondaryurl" boolean,
    "webapplicationid" uuid,
    PRIMARY KEY ("internalid")
);
GO
CREATE TABLE PackageConnections (
    -- The columns insertPackageConnection leaves out start as a new package connection reads them.
    "alertdate" timestamp DEFAULT '1753-01-01',
    "alertpackagedata" smallint,
    "alertstate" integer,
    "alertstatus" integer,
    "connectionconfirmationneeded" boolean DEFAULT false,
    "connectionstatus" integer,
    "connectionstatusmessage" text,
    "connectionupdateattempts" integer,
    "created" timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    "datatransferredsize" bigint,
    "force" boolean DEFAULT false,
    "lastconnectionconfirmationattempt" timestamp,
    "lastconnectionupdateattempt" timestamp,
    "modified" timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    "packageid" uuid,
    "redirected" boolean,
    "redirectedsiteid" uuid,
    "redirectedurl" text,
    "redirectedwebid" uuid,
    "remotedate" timestamp DEFAULT '1753-01-01',
    "remotepackagedata" smallint,
    "remotestate" integer,
    "remotestatus" integer,
    "serverid" integer,
    "webapplicationid" uuid,
    PRIMARY KEY ("webapplicationid", "packageid", "serverid")
);
GO
CREATE TABLE PackageHistory (
    "historyevent" smallint,
    "historyeventcount" bigint,
    "historyeventdata" bigint,
    "historyeventdetails" text,
    "historytime" timestamp,
    "packagedatastate" integer,
    "packagestate" integer,
    "packagestatus" integer,
    "sequencenumber" bigint,
    "serverid" integer,
    "webapplicationid" uuid,
    "packageid" uuid
);
GO
CREATE TABLE KPISets (
    "containerid" uuid,
    "enableenterprisemonitoringalerts" boolean,
    "enabled" boolean,
    "enginename" text,
    "evaluationschedule" integer,
    "farmid" uuid,
    "kpisetaccess" smallint,
    "kpisetengineaffinity" smallint,
    "kpisetid" uuid,
    "lastevaluated" timestamp,
    "name" text,
    "ownerid" text,
    "remotefarmid" uuid,
    "treatfailsaswarnings" boolean,
    "version" text,
    "kpisetalertchannels" bytea,
    "kpisetalerttriggers" bytea,
    "kpisetresultant" bytea,
    "kpisetresultantversion" text,
    "kpisetstate" bytea,
    PRIMARY KEY ("kpisetid")
);
GO
CREATE TABLE Transports (
    "actualspeed" integer,
    "configurationtype" integer,
    "enableloginterpreting" boolean,
    "expectedspeed" integer,
    "logimportpath" text,
    "loginterpreterassemblyqualifiedname" text,
    "notificationtype" integer,
    "priority" integer,
    "protocolconfiguration" text,
    "remotevirtualserverid" uuid,
    "serverid" integer,
    "transportid" uuid,
    "transportmode" integer,
    "virtualserverid" uuid,
    PRIMARY KEY ("transportid")
);
GO
CREATE TABLE TransportJobs (
    "action" smallint,
    "bytestotal" bigint,
    "bytestransferred" bigint,
    "creationtime" timestamp,
    "description" text,
    "displayname" text,
    "enginename" text,
    "errorcount" integer,
    "errormessage" text,
    "filestotal" integer,
    "filestransferred" integer,
    "id" uuid,
    "jobtype" integer,
    "modificationtime" timestamp,
    "owner" text,
    "priority" text,
    "queueitemid" uuid,
    "rawstate" text,
    "state" integer,
    "transfercompletiontime" timestamp,
    "transportid" uuid,
    "transportmode" integer,
    PRIMARY KEY ("id")
);
GO
CREATE TABLE UserMappings (
    "newuser" text,
    "olduser" text,
    "virtualserverid" uuid,
    PRIMARY KEY ("virtualserverid", "olduser")
);
GO
CREATE TABLE ReplicatorEvents (
    "addtomaps" boolean,
    "assemblyname" text,
    "captureable" boolean,
    "enabled" boolean,
    "eventcontrollerclass" text,
    "eventdescription" text,
    "eventgroupid" uuid,
    "eventid" integer,
    "eventtitle" text,
    "lowerversionlimit" text,
    "minrepversion" text,
    "packageformats" integer,
    "queueable" boolean,
    "replicatorversionmatch" smallint,
    "requirehooks" boolean,
    "requireshooks" boolean,
    "sharepointeventclass" text,
    "sharepointversion" text,
    "upperversionlimit" text,
    "visible" boolean,
    PRIMARY KEY ("eventid", "eventgroupid")
);
GO
CREATE TABLE SupportedWSSVersions (
    "configdbextendscript" text,
    "configdbunextendscript" text,
    "contentdbextendscript" text,
    "contentdbextendtouchupscript" text,
    "contentdbportalextendscript" text,
    "contentdbportalunextendscript" text,
    "contentdbunextendscript" text,
    "contentdbunextendtouchupscript" text,
    "friendlyname" text,
    "minreplicatorversion" text,
    "product" text,
    "socialdbextendscript" text,
    "socialdbunextendscript" text,
    "supported" boolean,
    "version" text,
    "wssversionnumber" integer,
    PRIMARY KEY ("version")
);
GO
CREATE TABLE SupportedWebParts (
    "applywebpartpropertiesclass" text,
    "assemblyname" text,
    "author" text,
    "persistwebpartpropertiesclass" text,
    "platformversion" text,
    "supported" boolean,
    "webparttitle" text,
    "webparttype" text,
    PRIMARY KEY ("webparttype", "platformversion")
);
GO
-- One row for each web part type that a handler of the presentation publisher assemblies handles (the type
-- its handler casts the part to); the handler class both persists and applies the part's properties.
INSERT INTO SupportedWebParts ("webparttype", "platformversion", "webparttitle", "author", "assemblyname", "persistwebpartpropertiesclass", "applywebpartpropertiesclass", "supported") VALUES
    ('BambooCalendarWebPart.BambooCalendar', '12', 'Bamboo Calendar Plus', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooCalendarPlusWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooCalendarPlusWebPartHandler', true),
    ('Bamboo.WebParts.Chart', '12', 'Bamboo Chart Plus', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooChartPlusWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooChartPlusWebPartHandler', true),
    ('Bamboo.WebParts.CrossList', '12', 'Bamboo Cross List', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooCrossListWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooCrossListWebPartHandler', true),
    ('Bamboo.WebParts.BambooSPGridView', '12', 'Bamboo Data Viewer', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooDataViewerWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooDataViewerWebPartHandler', true),
    ('Bamboo.WebParts.GroupEmail', '12', 'Bamboo Group Email', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooGroupEmailWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooGroupEmailWebPartHandler', true),
    ('Bamboo.WebParts.LRGridViewWebPart', '12', 'Bamboo List Rollup Grid View', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooListRollupGridViewWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooListRollupGridViewWebPartHandler', true),
    ('Bamboo.WebParts.MiniCalendar', '12', 'Bamboo Mini Calendar', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooMiniCalendarWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooMiniCalendarWebPartHandler', true),
    ('Bamboo.WebParts.PollVoting', '12', 'Bamboo Poll Voting', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooPollVotingWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooPollVotingWebPartHandler', true),
    ('Bamboo.WebParts.ProjectPortfolioDashboard', '12', 'Bamboo Project Portfolio Dashboard', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooProjectPortfolioDashboardWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooProjectPortfolioDashboardWebPartHandler', true),
    ('Bamboo.WebParts.TaskMaster', '12', 'Bamboo Task Master', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooTaskMasterWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooTaskMasterWebPartHandler', true),
    ('Bamboo.WebParts.TreeView', '12', 'Bamboo Tree View', 'Bamboo Solutions', 'Lorvevex.PresentationPublisher.Bamboo', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooTreeViewWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.BambooTreeViewWebPartHandler', true),
    ('CorasWorks.Workplace.Common.CWWebPart', '12', 'CorasWorks Workplace Calendar', 'CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.CalendarWebPartHandler', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.CalendarWebPartHandler', true),
    ('CorasWSC.SPFileUpload', '12', 'CorasWorks File Upload', 'CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.FileUploadWebPartHandler', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.FileUploadWebPartHandler', true),
    ('CorasWSC.Grid.Display.Adapter20', '12', 'CorasWorks Grid Display Adapter 2.0', 'CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.GridDisplayAdapter20WebPartHandler', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.GridDisplayAdapter20WebPartHandler', true),
    ('CorasWSC.Two.Level.Navigation.CWWebPart', '12', 'CorasWorks Two-Level Navigation', 'CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorks', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.TwoLevelNavigationWebPartHandler', 'Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.TwoLevelNavigationWebPartHandler', true),
    ('KWizCom.SharePoint.WebParts.QuickPoll.QuickPoll', '12', 'KWizCom Quick Poll', 'KWizCom', 'Lorvevex.PresentationPublisher.KWizCom', 'Lorvevex.PresentationPublisher.WebPartHandlers.KwizComQuickPollWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.KwizComQuickPollWebPartHandler', true),
    ('KWizCom.SharePoint.WebParts.ImageGallery.ImageGallery', '12', 'KWizCom Image Gallery', 'KWizCom', 'Lorvevex.PresentationPublisher.KWizCom', 'Lorvevex.PresentationPublisher.WebPartHandlers.KwizComPictureLibraryWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.KwizComPictureLibraryWebPartHandler', true),
    ('KWizCom.SharePoint.WebParts.ComboListFilter.ComboListFilter', '12', 'KWizCom Combo List Filter', 'KWizCom', 'Lorvevex.PresentationPublisher.KWizCom', 'Lorvevex.PresentationPublisher.WebPartHandlers.KwizComComboListFilterWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.KwizComComboListFilterWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtActiveView.ActiveView', '12', 'RtWebParts ActiveView', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtActiveViewWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtActiveViewWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtBatchTable.RtBatchTable', '12', 'RtWebParts Batch Table', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtBatchTableWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtBatchTableWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtGauge.Gauge', '12', 'RtWebParts Gauge', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtGaugeWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtGaugeWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtGraphic.PIGraphicWP', '12', 'RtWebParts Graphic', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtGraphicWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtGraphicWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtMessenger.MessengerWP', '12', 'RtWebParts Messenger', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtMessengerWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtMessengerWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtTable.TableWP', '12', 'RtWebParts Table', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTableWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTableWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtTimeRange.TimeRangeWP', '12', 'RtWebParts Time Range', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTimeRangeWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTimeRangeWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtTreeView.TreeViewWP', '12', 'RtWebParts Tree View', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTreeViewWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTreeViewWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtTrend.Trend', '12', 'RtWebParts Trend', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTrendWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTrendWebPartHandler', true),
    ('OSIsoft.RtWebParts.RtXYPlot.RtXYPlotWP', '12', 'RtWebParts XY Plot', 'OSIsoft', 'Lorvevex.PresentationPublisher.OSIsoft', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtXYPlotRangeWebPartHandler', 'Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtXYPlotRangeWebPartHandler', true);
GO
CREATE TABLE WorkItems (
    "acceptedtime" timestamp,
    "activeitemid" uuid,
    "completedtime" timestamp,
    "created" timestamp,
    "description" text,
    "enginename" text,
    "id" uuid,
    "packagesequencekey" text,
    "priority" integer,
    "replicationmapfamilyid" uuid,
    "scope" text,
    "serverid" integer,
    "state" integer,
    "updatedtime" timestamp,
    "webappid" uuid,
    "workitemtype" text,
    PRIMARY KEY ("id")
);
GO
CREATE TABLE ReplicationEngines (
    "enginename" text,
    "enginestate" integer,
    "lastpingtime" timestamp,
    "pingtolerance" integer,
    "repversion" text,
    "starttime" timestamp,
    "started" boolean,
    "utilityengine" boolean,
    PRIMARY KEY ("enginename")
);
GO
CREATE TABLE PerformanceCounters (
    "createddate" timestamp,
    "id" serial,
    "lastmodifieddate" timestamp,
    "serverid" integer,
    "totalitemsprocessedinbound" bigint,
    "totalitemsprocessedoutbound" bigint,
    "totalpackagesizeprocessedinbound" bigint,
    "totalpackagesizeprocessedoutbound" bigint,
    "totalpackagesprocessedinbound" bigint,
    "totalpackagesprocessedoutbound" bigint,
    "totaltransferredsizeprocessedinbound" bigint,
    "totaltransferredsizeprocessedoutbound" bigint,
    "type" integer,
    "virtualserverid" uuid,
    PRIMARY KEY ("id")
);
GO
CREATE TABLE ReplicatedEvents (
    "classificationid" uuid,
    "description" text,
    "event" integer,
    "eventcapturetime" timestamp,
    "eventid" uuid,
    "itemguid" uuid,
    "itemid" integer,
    "itemname" text,
    "listid" uuid,
    "originatingeventid" uuid,
    "originatingwebapplication" uuid,
    "packageid" uuid,
    "packagesequencekey" text,
    "packagesequencenumber" bigint,
    "queuesetname" text,
    "replicationdirection" integer,
    "replicationmapid" uuid,
    "sequencenumber" bigserial,
    "serverid" integer,
    "siteid" uuid,
    "status" integer,
    "statusdate" timestamp,
    "statusmessage" text,
    "user" text,
    "webapplicationid" uuid,
    "webid" uuid,
    PRIMARY KEY ("sequencenumber")
);
GO
CREATE TABLE ReplicationReports (
    "replicationreport" bytea,
    "replicationreportdate" timestamp,
    "virtualserverid" uuid,
    "localfamilyid" uuid,
    "replicationmapfamilyid" uuid,
    "siteid" uuid,
    "webid" uuid,
    "listid" uuid,
    "serverid" integer,
    PRIMARY KEY ("virtualserverid", "localfamilyid", "replicationmapfamilyid", "siteid", "webid", "listid", "serverid")
);
GO
CREATE TABLE SequenceKeys (
    "completedpackagecount" integer,
    "errorpackagecount" integer,
    "friendlyname" text,
    "highestknownsequencenumber" bigint,
    "lastprocesseddate" timestamp,
    "lastprocessedpackageid" uuid,
    "lastprocessedsequencenumber" bigint,
    "localfamilyid" uuid,
    "mapfamilyid" uuid,
    "nextsequencenumber" bigint,
    "oldestactivepackagedate" timestamp,
    "originalwebappid" uuid,
    "sequencekey" text,
    "systemneutralsequencekey" text,
    "virtualserverid" uuid,
    "warningpackagecount" integer,
    PRIMARY KEY ("virtualserverid", "sequencekey")
);
GO
CREATE TABLE ReplicatorConfig (
    Version text,
    FarmState integer NOT NULL DEFAULT 0,
    FarmStateChangeEngine text,
    FarmStateChangeDate timestamp,
    UNCPath text,
    UNCUserName text,
    UNCPassword text,
    LocalAdminUserName text,
    LocalAdminPassword text,
    EnableTelemetry integer NOT NULL DEFAULT 1,
    EnableMinimalHooksMode integer NOT NULL DEFAULT 0,
    AdminFarmName text,
    AdminFarmID uuid,
    FarmID uuid,
    FarmSettingsProxyWebAppID uuid,
    FarmFriendlyName text,
    AdminFarmReportingEmailAddresses text,
    TornenorUserName text,
    TornenorPassword text,
    EnableKPIPushToMonitor integer NOT NULL DEFAULT 0,
    LastAttemptKPIPushToMonitor timestamp,
    LastSuccessKPIPushToMonitor timestamp,
    License bytea,
    LicenseRefreshDate timestamp,
    WSSVersion text
);
GO
CREATE TABLE ReplicatorDataStore (
    ReplicatorDataStoreID uuid PRIMARY KEY,
    ObjectAssemblyName text,
    ObjectClassName text,
    ReplicatorData bytea
);
GO
CREATE TABLE Entities (
    EntityId text NOT NULL,
    ParentId text NOT NULL DEFAULT '',
    ClassId text,
    Entity text,
    Author text,
    Editor text,
    Created timestamp,
    Modified timestamp,
    PRIMARY KEY (EntityId, ParentId)
);
GO
CREATE TABLE Classes (
    ClassId text PRIMARY KEY,
    ClassName text,
    AssemblyName text
);
GO
CREATE TABLE ItemLocks (
    EventID uuid, EventOwnerID uuid, VirtualServerID uuid, SiteId uuid, WebId uuid, ListId uuid, ServerID integer,
    LockGuid uuid, LockString text, Event integer, IgnoreEvent boolean, OriginEventID uuid, OriginEventCaptureTime timestamp,
    OriginWebApplication text, QueueSetName text, MapFamilyId uuid, ForceAdded boolean, AddedDate timestamp,
    -- Set instead of deleting the lock when the database may only time locks out (OnlySetLockValidUntil).
    LockValidUntil timestamp
);
GO
CREATE TABLE DBMaintenanceLocks (
    VirtualServerID uuid PRIMARY KEY,
    EstimatedTime integer,
    DateAdded timestamp,
    EngineName text
);
GO
CREATE TABLE RDCCacheLocks (
    VirtualServerID uuid NOT NULL,
    CacheFile text NOT NULL,
    PackageID uuid NOT NULL,
    PRIMARY KEY (VirtualServerID, CacheFile, PackageID)
);
GO
CREATE TABLE WorkItemRuns (
    WebAppId uuid NOT NULL,
    ServerId integer NOT NULL,
    WorkItemType text NOT NULL,
    Completed timestamp,
    PRIMARY KEY (WebAppId, ServerId, WorkItemType)
);
GO
CREATE OR REPLACE FUNCTION acceptWorkItem(p_id uuid, OUT p_acceptedtime timestamp)
RETURNS timestamp AS $$
UPDATE WorkItems SET "acceptedtime" = getutcdate(), "updatedtime" = getutcdate(), "state" = 1 WHERE "id" = p_id RETURNING "acceptedtime";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION addEvent(p_specificlocalmapfamilyid uuid, p_specificserver text, p_virtualserverid uuid, p_siteid uuid, p_webid uuid, p_websitetemplateid integer, p_listid uuid, p_sourcedata text, p_listtemplatetype integer, p_listbasetype integer, p_itemid integer, p_itemguid uuid, p_itemname text, p_lockguid uuid, p_lockstring text, p_event integer, p_description text, p_userid text, p_modifeddate timestamp, p_previousmodifieddate timestamp, p_size integer, p_replaceifexists boolean, p_addifexsts boolean, p_listtitle text, p_parentlistid text, p_parentlistitemid text, p_createddate timestamp, p_forceadd boolean, p_version text, p_cascadeevent boolean, p_queuesetname text, p_eventsettings text, p_sequencekey text, p_classificationid uuid, p_previousname text, p_targetid text, p_repositoryid text, p_parentrepositoryid text, p_oldentity text)
RETURNS void AS $$
-- A captured SharePoint change, waiting to be matched to a replication map. An event for the same
-- item and kind that is still unmatched is replaced when ReplaceIfExists is set. A change that the
-- replicator made itself is not recorded unless forced: its item (or, with an empty lock string,
-- its whole list) is under a lock of that event which ignores events, held or released since the
-- last purge of stale locks.
DELETE FROM SharePointEvents
WHERE p_replaceifexists AND "virtualserverid" = p_virtualserverid AND "replicationobjectid" IS NULL
  AND "listid" IS NOT DISTINCT FROM p_listid AND "itemguid" IS NOT DISTINCT FROM p_itemguid AND "event" = p_event;
INSERT INTO SharePointEvents ("eventid", "localfamilyid", "processed", "specificserver", "virtualserverid", "siteid", "webid", "websitetemplateid", "listid", "sourcedata", "listtemplatetype", "listbasetype", "itemid", "itemguid", "itemname", "lockguid", "lockstring", "event", "description", "userid", "modifeddate", "previousmodifieddate", "size", "replaceifexists", "addifexsts", "listtitle", "parentlistid", "parentlistitemid", "createddate", "forceadd", "version", "cascadeevent", "queuesetname", "eventsettings", "sequencekey", "classificationid", "previousname", "targetid", "repositoryid", "parentrepositoryid", "oldentity")
SELECT gen_random_uuid(), NULLIF(p_specificlocalmapfamilyid, '00000000-0000-0000-0000-000000000000'), false, p_specificserver, p_virtualserverid, p_siteid, p_webid, p_websitetemplateid, p_listid, p_sourcedata, p_listtemplatetype, p_listbasetype, p_itemid, p_itemguid, p_itemname, p_lockguid, p_lockstring, p_event, p_description, p_userid, p_modifeddate, p_previousmodifieddate, p_size, p_replaceifexists, p_addifexsts, p_listtitle, p_parentlistid, p_parentlistitemid, p_createddate, p_forceadd, p_version, p_cascadeevent, p_queuesetname, p_eventsettings, p_sequencekey, p_classificationid, p_previousname, p_targetid, p_repositoryid, p_parentrepositoryid, p_oldentity
WHERE p_forceadd OR NOT EXISTS (SELECT 1 FROM ItemLocks WHERE "virtualserverid" = p_virtualserverid AND "ignoreevent"
  AND "lockguid" = p_lockguid AND "lockstring" IN (p_lockstring, '') AND "event" = p_event);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION addEventEntity(p_specificlocalmapfamilyid uuid, p_specificserver text, p_virtualserverid uuid, p_siteid uuid, p_webid uuid, p_websitetemplateid integer, p_listid uuid, p_sourcedata text, p_listtemplatetype integer, p_listbasetype integer, p_itemid integer, p_itemguid uuid, p_itemname text, p_lockguid uuid, p_lockstring text, p_event integer, p_description text, p_userid text, p_modifeddate timestamp, p_previousmodifieddate timestamp, p_size integer, p_replaceifexists boolean, p_addifexsts boolean, p_listtitle text, p_parentlistid text, p_parentlistitemid text, p_createddate timestamp, p_forceadd boolean, p_version text, p_cascadeevent boolean, p_queuesetname text, p_eventsettings text, p_sequencekey text, p_classificationid uuid, p_previousname text, p_targetid text, p_repositoryid text, p_parentrepositoryid text, p_oldentity text)
RETURNS void AS $$
-- A captured SharePoint change, waiting to be matched to a replication map. An event for the same
-- item and kind that is still unmatched is replaced when ReplaceIfExists is set. A change that the
-- replicator made itself is not recorded unless forced: its item (or, with an empty lock string,
-- its whole list) is under a lock of that event which ignores events, held or released since the
-- last purge of stale locks.
DELETE FROM SharePointEvents
WHERE p_replaceifexists AND "virtualserverid" = p_virtualserverid AND "replicationobjectid" IS NULL
  AND "listid" IS NOT DISTINCT FROM p_listid AND "itemguid" IS NOT DISTINCT FROM p_itemguid AND "event" = p_event;
INSERT INTO SharePointEvents ("eventid", "localfamilyid", "processed", "specificserver", "virtualserverid", "siteid", "webid", "websitetemplateid", "listid", "sourcedata", "listtemplatetype", "listbasetype", "itemid", "itemguid", "itemname", "lockguid", "lockstring", "event", "description", "userid", "modifeddate", "previousmodifieddate", "size", "replaceifexists", "addifexsts", "listtitle", "parentlistid", "parentlistitemid", "createddate", "forceadd", "version", "cascadeevent", "queuesetname", "eventsettings", "sequencekey", "classificationid", "previousname", "targetid", "repositoryid", "parentrepositoryid", "oldentity")
SELECT gen_random_uuid(), NULLIF(p_specificlocalmapfamilyid, '00000000-0000-0000-0000-000000000000'), false, p_specificserver, p_virtualserverid, p_siteid, p_webid, p_websitetemplateid, p_listid, p_sourcedata, p_listtemplatetype, p_listbasetype, p_itemid, p_itemguid, p_itemname, p_lockguid, p_lockstring, p_event, p_description, p_userid, p_modifeddate, p_previousmodifieddate, p_size, p_replaceifexists, p_addifexsts, p_listtitle, p_parentlistid, p_parentlistitemid, p_createddate, p_forceadd, p_version, p_cascadeevent, p_queuesetname, p_eventsettings, p_sequencekey, p_classificationid, p_previousname, p_targetid, p_repositoryid, p_parentrepositoryid, p_oldentity
WHERE p_forceadd OR NOT EXISTS (SELECT 1 FROM ItemLocks WHERE "virtualserverid" = p_virtualserverid AND "ignoreevent"
  AND "lockguid" = p_lockguid AND "lockstring" IN (p_lockstring, '') AND "event" = p_event);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION addItemLock(p_eventid uuid, p_eventownerid uuid, p_virtualserverid uuid, p_siteid uuid, p_webid uuid, p_listid uuid, p_serverid integer, p_lockguid uuid, p_lockstring text, p_event integer, p_ignoreevent boolean, p_origineventid uuid, p_origineventcapturetime timestamp, p_originwebapplication text, p_queuesetname text, p_mapfamilyid uuid, p_forceadded boolean)
RETURNS void AS $$
INSERT INTO ItemLocks (eventid, eventownerid, virtualserverid, siteid, webid, listid, serverid, lockguid, lockstring, event, ignoreevent, origineventid, origineventcapturetime, originwebapplication, queuesetname, mapfamilyid, forceadded, addeddate) VALUES (p_eventid, p_eventownerid, p_virtualserverid, p_siteid, p_webid, p_listid, p_serverid, p_lockguid, p_lockstring, p_event, p_ignoreevent, p_origineventid, p_origineventcapturetime, p_originwebapplication, p_queuesetname, p_mapfamilyid, p_forceadded, getutcdate());
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION attemptToTakeProcessingOwnershipOfPackage(p_packageid uuid, p_replicationqueueitemid uuid, p_virtualserverid uuid, p_replicationengine text, p_maxprocessingtime integer, OUT p_ownershipgranted boolean)
RETURNS boolean AS $$
-- A package is taken when nobody holds it, or its holder started longer ago than MaxProcessingTime (ms).
WITH taken AS (
    UPDATE ReplicationPackages SET "processingqueueitemid" = p_replicationqueueitemid, "processingreplicationengine" = p_replicationengine,
        "processingstarttime" = getutcdate()
    WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid
      AND ("processingqueueitemid" IS NULL OR "processingqueueitemid" = p_replicationqueueitemid
           OR "processingstarttime" + p_maxprocessingtime * interval '1 millisecond' < getutcdate())
    RETURNING 1)
SELECT EXISTS (SELECT 1 FROM taken);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION changeDBMaintenanceLock(p_virtualserverid uuid, p_estimatedtime integer, p_dateadded timestamp, p_enginename text, OUT p_result integer)
RETURNS integer AS $$
-- 1 when this engine holds the maintenance lock of the publish server (taken when free or stale), else 0.
DECLARE n integer;
BEGIN
    DELETE FROM DBMaintenanceLocks WHERE virtualserverid = p_virtualserverid AND dateadded + estimatedtime * interval '1 second' < getutcdate();
    INSERT INTO DBMaintenanceLocks (virtualserverid, estimatedtime, dateadded, enginename)
    VALUES (p_virtualserverid, p_estimatedtime, p_dateadded, p_enginename) ON CONFLICT (virtualserverid) DO NOTHING;
    SELECT count(*) INTO n FROM DBMaintenanceLocks WHERE virtualserverid = p_virtualserverid AND enginename = p_enginename;
    p_result := n;
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION ChangeFarmState(p_farmstate integer, p_farmstatechangeengine text, p_farmstatechangedate timestamp, OUT p_newfarmstate integer)
RETURNS integer AS $$
UPDATE ReplicatorConfig SET "farmstate" = p_farmstate, "farmstatechangeengine" = p_farmstatechangeengine, "farmstatechangedate" = p_farmstatechangedate
RETURNING "farmstate";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION CheckRollupFarmState(INOUT p_farmstate integer)
RETURNS integer AS $$
SELECT COALESCE((SELECT "farmstate" FROM ReplicatorConfig LIMIT 1), p_farmstate);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION CleanUpSharePointEvents()
RETURNS void AS $$
DELETE FROM SharePointEvents WHERE COALESCE("processed", false);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION cleanupTransportJobs(p_enginename text, p_cleanupdatethreshold timestamp)
RETURNS void AS $$
DELETE FROM TransportJobs WHERE "enginename" = p_enginename AND "modificationtime" < p_cleanupdatethreshold;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION clearPackageConnectionAlerts(p_webapplicationid uuid, p_packageid uuid, p_alertstate integer, p_alertstatus integer, p_alertpackagedata smallint)
RETURNS void AS $$
UPDATE PackageConnections SET "alertstate" = p_alertstate, "alertstatus" = p_alertstatus, "alertpackagedata" = p_alertpackagedata, "alertdate" = NULL, "modified" = getutcdate()
WHERE "webapplicationid" = p_webapplicationid AND "packageid" = p_packageid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION clearPackageProcessingForAnEngine(p_enginename text)
RETURNS void AS $$
UPDATE ReplicationPackages SET "processingqueueitemid" = NULL, "processingreplicationengine" = NULL, "processingstarttime" = NULL WHERE "processingreplicationengine" = p_enginename;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION completeWorkItem(p_id uuid, p_deleteworkitem boolean, p_completedtime timestamp)
RETURNS void AS $$
-- A finished item (DeleteWorkItem) leaves the list and its run is recorded; a failed one is kept,
-- completed, for the record.
INSERT INTO WorkItemRuns (webappid, serverid, workitemtype, completed)
SELECT "webappid", "serverid", "workitemtype", p_completedtime FROM WorkItems WHERE "id" = p_id AND p_deleteworkitem
ON CONFLICT (webappid, serverid, workitemtype) DO UPDATE SET completed = EXCLUDED.completed;
DELETE FROM WorkItems WHERE "id" = p_id AND p_deleteworkitem;
UPDATE WorkItems SET "state" = 2, "completedtime" = p_completedtime, "activeitemid" = NULL WHERE "id" = p_id;
$$ LANGUAGE sql;
GO
-- The connection's Current totals (getPerformanceCounter), kept under the snapshot's type; @@LastRunTime is its time.
CREATE OR REPLACE FUNCTION CreatePerformanceCounterSnapshot(p_serverid integer, p_virtualserverid uuid, p_type integer, OUT p_lastruntime timestamp) AS $$
BEGIN
INSERT INTO PerformanceCounters ("serverid", "virtualserverid", "type", "createddate", "lastmodifieddate",
    "totalitemsprocessedinbound", "totalitemsprocessedoutbound", "totalpackagesizeprocessedinbound", "totalpackagesizeprocessedoutbound",
    "totalpackagesprocessedinbound", "totalpackagesprocessedoutbound", "totaltransferredsizeprocessedinbound", "totaltransferredsizeprocessedoutbound")
SELECT p_serverid, p_virtualserverid, p_type, getutcdate(), getutcdate(),
    c."totalitemsprocessedinbound", c."totalitemsprocessedoutbound", c."totalpackagesizeprocessedinbound", c."totalpackagesizeprocessedoutbound",
    c."totalpackagesprocessedinbound", c."totalpackagesprocessedoutbound", c."totaltransferredsizeprocessedinbound", c."totaltransferredsizeprocessedoutbound"
FROM getPerformanceCounter(p_serverid, p_virtualserverid, 0) c
RETURNING "createddate" INTO p_lastruntime;
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION createReplicationPackage(p_virtualserverid uuid)
RETURNS void AS $$
-- Matched, unprocessed events become packages: one package per map, sequence key, queue set and
-- classification, with one package event per SharePoint event, and one outbound queue item for
-- each enabled server of the map. The events are then marked processed.
DECLARE
    grp record;
    pkg uuid;
    seq bigint;
BEGIN
    FOR grp IN
        SELECT e."replicationobjectid" AS mapid, COALESCE(e."sequencekey", '') AS sequencekey,
               COALESCE(e."queuesetname", '') AS queuesetname, e."classificationid" AS classificationid,
               e."localfamilyid" AS localfamilyid, count(*) AS eventcount
        FROM SharePointEvents e
        WHERE e."virtualserverid" = p_virtualserverid AND e."replicationobjectid" IS NOT NULL
          AND NOT COALESCE(e."processed", false)
        GROUP BY 1, 2, 3, 4, 5
    LOOP
        pkg := gen_random_uuid();
        SELECT COALESCE(max(p."sequencenumber"), 0) + 1 INTO seq FROM ReplicationPackages p
        WHERE p."virtualserverid" = p_virtualserverid AND p."sequencekey" = grp.sequencekey;

        INSERT INTO ReplicationPackages ("packageid", "virtualserverid", "localfamilyid", "familyid", "replicationobjectid",
            "siteid", "webid", "sequencekey", "sequencenumber", "queuesetname", "classificationid", "state", "status",
            "statedate", "createddate", "modified", "direction", "eventcount", "mapname", "maptype", "queueitemcount", "deleted")
        SELECT pkg, p_virtualserverid, m."localfamilyid", f."replicationmapfamilyid", m."replicationobjectid",
               m."siteid", m."webid", grp.sequencekey, seq, grp.queuesetname, grp.classificationid, 0, 0,
               getutcdate(), getutcdate(), getutcdate(), 0, grp.eventcount, f."name", m."type", 0, false
        FROM ReplicationObjects m LEFT JOIN ReplicationMapFamilies f ON f."localfamilyid" = m."localfamilyid"
        WHERE m."replicationobjectid" = grp.mapid
        LIMIT 1;
        IF NOT FOUND THEN
            -- A map kept in another database (the configuration database's): the events' family, as this database holds it.
            INSERT INTO ReplicationPackages ("packageid", "virtualserverid", "localfamilyid", "familyid", "mapname", "replicationobjectid", "sequencekey", "sequencenumber",
                "queuesetname", "classificationid", "state", "status", "statedate", "createddate", "modified", "direction",
                "eventcount", "queueitemcount", "deleted")
            SELECT pkg, p_virtualserverid, grp.localfamilyid, (SELECT f."replicationmapfamilyid" FROM ReplicationMapFamilies f WHERE f."localfamilyid" = grp.localfamilyid LIMIT 1),
                (SELECT f."name" FROM ReplicationMapFamilies f WHERE f."localfamilyid" = grp.localfamilyid LIMIT 1), grp.mapid, grp.sequencekey, seq, grp.queuesetname, grp.classificationid, 0, 0,
                getutcdate(), getutcdate(), getutcdate(), 0, grp.eventcount, 0, false;
        END IF;

        -- The package row as ReplicationPackage reads it: the columns the inserts above leave empty get their starting values.
        UPDATE ReplicationPackages SET "originalvirtualserverid" = p_virtualserverid,
            "localfamilyid" = COALESCE("localfamilyid", '00000000-0000-0000-0000-000000000000'), "familyid" = COALESCE("familyid", '00000000-0000-0000-0000-000000000000'),
            "mapname" = COALESCE("mapname", ''), "groupname" = '', "maptype" = COALESCE("maptype", -3), "conflictcount" = 0, "sourceserverid" = 0,
            "siteid" = COALESCE("siteid", '00000000-0000-0000-0000-000000000000'), "webid" = COALESCE("webid", '00000000-0000-0000-0000-000000000000'),
            "repositoryid" = '', "targetid" = '00000000-0000-0000-0000-000000000000', "statechangesequencenumber" = 0, "adaptive" = false, "statusmessage" = '',
            "specificserver" = '', "specificserverset" = false, "prevpackageid" = '00000000-0000-0000-0000-000000000000', "prevsequencenumber" = 0,
            "destinationurl" = '', "bitbucketdata" = false, "forceadded" = false, "needsattention" = true, "needsattentiondate" = getutcdate(),
            "connectionsupdated" = false, "connectionsupdateddate" = getutcdate(), "datastate" = 0, "neededdatastate" = 0, "eventslocation" = '',
            "processingstarttime" = '1753-01-01', "processingqueueitemid" = '00000000-0000-0000-0000-000000000000', "processingreplicationengine" = ''
        WHERE "packageid" = pkg AND "virtualserverid" = p_virtualserverid;

        INSERT INTO ReplicationPackageEvents ("eventid", "virtualserverid", "packageid", "event", "subevent", "description",
            "sequencenumber", "status", "statusdate", "retrycount", "statusmessage", "errordetails", "origineventid",
            "origineventcapturetime", "originwebapplication", "retrystartdate")
        SELECT e."eventid", p_virtualserverid, pkg, e."event", COALESCE(e."subevent", 0), COALESCE(e."description", ''),
               row_number() OVER (ORDER BY e."createddate", e."eventid"), 0, getutcdate(), 0, '', '',
               COALESCE(e."origineventid", e."eventid"), COALESCE(e."origineventcapturetime", e."createddate"),
               COALESCE(e."originwebapplication", ''), getutcdate()
        FROM SharePointEvents e
        WHERE e."virtualserverid" = p_virtualserverid AND e."replicationobjectid" = grp.mapid
          AND NOT COALESCE(e."processed", false) AND COALESCE(e."sequencekey", '') = grp.sequencekey
          AND COALESCE(e."queuesetname", '') = grp.queuesetname AND e."classificationid" IS NOT DISTINCT FROM grp.classificationid;

        INSERT INTO ReplicationQueueItems ("id", "packageid", "replicationmapid", "replicationmapfamilyid", "virtualserverid",
            "serverid", "siteid", "webid", "name", "replicationdirection", "logicaldirection", "priority", "containsconflict",
            "retrycount", "status", "state", "createddate", "statusdate", "eventcount", "queuesetname", "packagesequencekey",
            "packagesequencenumber")
        SELECT gen_random_uuid(), pkg, grp.mapid, p."familyid", p_virtualserverid, s."serverid", p."siteid", p."webid",
               s."name", 0, 0, 0, false, 0, 0, 0, getutcdate(), getutcdate(), grp.eventcount, grp.queuesetname,
               grp.sequencekey, seq
        FROM ReplicationPackages p
        JOIN ReplicationObjectServers s ON s."replicationobjectid" = grp.mapid AND COALESCE(s."enabled", true)
        WHERE p."packageid" = pkg AND p."virtualserverid" = p_virtualserverid;

        UPDATE ReplicationPackages SET "queueitemcount" = (SELECT count(*) FROM ReplicationQueueItems q WHERE q."packageid" = pkg)
        WHERE "packageid" = pkg AND "virtualserverid" = p_virtualserverid;

        UPDATE SharePointEvents e SET "processed" = true, "processeddatetime" = getutcdate()
        WHERE e."virtualserverid" = p_virtualserverid AND e."replicationobjectid" = grp.mapid
          AND NOT COALESCE(e."processed", false) AND COALESCE(e."sequencekey", '') = grp.sequencekey
          AND COALESCE(e."queuesetname", '') = grp.queuesetname AND e."classificationid" IS NOT DISTINCT FROM grp.classificationid;
    END LOOP;
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION createReplicationPackageForMapFamily(p_virtualserverid uuid, p_localfamilyid uuid)
RETURNS void AS $$
BEGIN
    -- Only the family's events are packaged: the others stay unprocessed and wait.
    CREATE TEMP TABLE IF NOT EXISTS _held_events (eventid uuid) ON COMMIT DROP;
    INSERT INTO _held_events SELECT e."eventid" FROM SharePointEvents e JOIN ReplicationObjects m ON m."replicationobjectid" = e."replicationobjectid"
        WHERE e."virtualserverid" = p_virtualserverid AND m."localfamilyid" <> p_localfamilyid AND NOT COALESCE(e."processed", false);
    UPDATE SharePointEvents SET "processed" = true WHERE "eventid" IN (SELECT eventid FROM _held_events);
    PERFORM createReplicationPackage(p_virtualserverid);
    UPDATE SharePointEvents SET "processed" = false WHERE "eventid" IN (SELECT eventid FROM _held_events);
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION deleteAllReplicationObjects(p_localfamilyid uuid)
RETURNS void AS $$
DELETE FROM ReplicationObjects WHERE "localfamilyid" = p_localfamilyid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteAllSupportedWSSVersions()
RETURNS void AS $$
DELETE FROM SupportedWSSVersions;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteAllUserMappings(p_virtualserverid uuid)
RETURNS void AS $$
DELETE FROM UserMappings WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteClassification(p_internalid uuid)
RETURNS void AS $$
DELETE FROM Classifications WHERE "internalid" = p_internalid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteEntitiesByParentId(p_parentid text)
RETURNS void AS $$
DELETE FROM Entities WHERE parentid = p_parentid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteEntity(p_entityid text, p_parentid text)
RETURNS void AS $$
DELETE FROM Entities WHERE entityid = p_entityid AND parentid = COALESCE(p_parentid, '');
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteKPISet(p_kpisetid uuid)
RETURNS void AS $$
DELETE FROM KPISets WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deletePackageConnection(p_webapplicationid uuid, p_packageid uuid, p_serverid integer)
RETURNS void AS $$
DELETE FROM PackageConnections WHERE "webapplicationid" = p_webapplicationid AND "packageid" = p_packageid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deletePublishServer(p_virtualserverid uuid)
RETURNS void AS $$
DELETE FROM PublishServers WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationGroup(p_virtualserverid uuid, p_replicationgroupid uuid)
RETURNS void AS $$
DELETE FROM ReplicationGroups WHERE "virtualserverid" = p_virtualserverid AND "replicationgroupid" = p_replicationgroupid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationGroupMember(p_virtualserverid uuid, p_replicationgroupid uuid, p_serverid integer)
RETURNS void AS $$
DELETE FROM ReplicationGroupMembership WHERE "virtualserverid" = p_virtualserverid AND "replicationgroupid" = p_replicationgroupid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationMapFamily(p_localfamilyid uuid)
RETURNS void AS $$
DELETE FROM ReplicationObjectServers WHERE "localfamilyid" = p_localfamilyid;
DELETE FROM ReplicationObjectLists WHERE "localfamilyid" = p_localfamilyid;
DELETE FROM ReplicationObjectEvents WHERE "localfamilyid" = p_localfamilyid;
DELETE FROM ReplicationObjects WHERE "localfamilyid" = p_localfamilyid;
DELETE FROM ReplicationMapFamilies WHERE "localfamilyid" = p_localfamilyid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationObject(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid)
RETURNS void AS $$
DELETE FROM ReplicationObjects WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "replicationobjectid" = p_replicationobjectid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationObjectEvents(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid, p_eventgroupid uuid, p_event integer)
RETURNS void AS $$
DELETE FROM ReplicationObjectEvents WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "replicationobjectid" = p_replicationobjectid AND "eventgroupid" = p_eventgroupid AND "event" = p_event;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationObjectList(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid, p_listid uuid)
RETURNS void AS $$
DELETE FROM ReplicationObjectLists WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "replicationobjectid" = p_replicationobjectid AND "listid" = p_listid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationObjectServer(p_replicationobjectserverid uuid)
RETURNS void AS $$
DELETE FROM ReplicationObjectServers WHERE "replicationobjectserverid" = p_replicationobjectserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationPackage(p_packageid uuid, p_virtualserverid uuid)
RETURNS void AS $$
DELETE FROM ReplicationPackages WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationPackageEvent(p_eventid uuid, p_packageid uuid, p_virtualserverid uuid)
RETURNS void AS $$
DELETE FROM ReplicationPackageEvents WHERE "eventid" = p_eventid AND "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicationQueueItem(p_virtualserverid uuid, p_packageid uuid, p_serverid integer, p_logicaldirection integer)
RETURNS void AS $$
DELETE FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "packageid" = p_packageid AND "serverid" = p_serverid AND "logicaldirection" = p_logicaldirection;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicatorDataStore(p_replicatordatastoreid uuid)
RETURNS void AS $$
DELETE FROM ReplicatorDataStore WHERE replicatordatastoreid = p_replicatordatastoreid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteReplicatorEvent(p_eventid integer, p_eventgroupid uuid)
RETURNS void AS $$
DELETE FROM ReplicatorEvents WHERE "eventid" = p_eventid AND "eventgroupid" = p_eventgroupid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteRule(p_virtualserverid uuid, p_ruleid uuid)
RETURNS void AS $$
DELETE FROM Rules WHERE "virtualserverid" = p_virtualserverid AND "ruleid" = p_ruleid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteRuleProvider(p_providerid uuid)
RETURNS void AS $$
DELETE FROM RuleProviders WHERE "providerid" = p_providerid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteServer(p_virtualserverid uuid, p_serverid integer)
RETURNS void AS $$
DELETE FROM Servers WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteServerBinding(p_virtualserverid uuid, p_serverid integer, p_boundserverid integer)
RETURNS void AS $$
DELETE FROM ServerBindings WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid AND "boundserverid" = p_boundserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteSharePointEvent(p_eventid uuid)
RETURNS void AS $$
DELETE FROM SharePointEvents WHERE "eventid" = p_eventid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteSharePointEventRule(p_eventid uuid, p_sequencenumber bigint)
RETURNS void AS $$
DELETE FROM SharePointEventRules WHERE "eventid" = p_eventid AND "sequencenumber" = p_sequencenumber;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteSupportedWSSVersion(p_version text)
RETURNS void AS $$
DELETE FROM SupportedWSSVersions WHERE "version" = p_version;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteTransport(p_transportid uuid)
RETURNS void AS $$
DELETE FROM Transports WHERE "transportid" = p_transportid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteTransportJob(p_enginename text, p_id uuid)
RETURNS void AS $$
DELETE FROM TransportJobs WHERE "enginename" = p_enginename AND "id" = p_id;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION deleteUserMapping(p_virtualserverid uuid, p_olduser text)
RETURNS void AS $$
DELETE FROM UserMappings WHERE "virtualserverid" = p_virtualserverid AND "olduser" = p_olduser;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION EnableDisableAlertReplication(p_enable boolean)
RETURNS void AS $$
UPDATE ReplicatorEvents SET "enabled" = p_enable WHERE "eventgroupid" IN (SELECT "eventgroupid" FROM ReplicatorEvents WHERE "eventtitle" ILIKE '%alert%');
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAdminFarmStatusKPISets()
RETURNS SETOF KPISets AS $$
SELECT k.* FROM KPISets k WHERE k."remotefarmid" IS NOT NULL AND k."remotefarmid" <> '00000000-0000-0000-0000-000000000000';
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllAdaptiveReadyToApplyReplicationQueueItems(p_virtualserverid uuid, p_packagecount integer, p_packagesequencekey text, p_replicationmapfamilyid uuid)
RETURNS SETOF ReplicationQueueItems AS $$
-- The adaptive server's items that wait to be applied: Waiting, ReadyToApply or ApplyingPackage (InboundReplicationQueueItem.Process).
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "serverid" = 0 AND "state" BETWEEN 5 AND 7
  AND (p_packagesequencekey IS NULL OR p_packagesequencekey = '' OR "packagesequencekey" = p_packagesequencekey)
  AND (p_replicationmapfamilyid IS NULL OR p_replicationmapfamilyid = '00000000-0000-0000-0000-000000000000' OR "replicationmapfamilyid" = p_replicationmapfamilyid)
ORDER BY "packagesequencenumber" LIMIT CASE WHEN p_packagecount > 0 THEN p_packagecount END;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllClassifications(p_webapplicationid uuid)
RETURNS SETOF Classifications AS $$
SELECT * FROM Classifications
WHERE "webapplicationid" = p_webapplicationid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllKPISets()
RETURNS SETOF KPISets AS $$
SELECT * FROM KPISets;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllPublishServers()
RETURNS SETOF PublishServers AS $$
SELECT * FROM PublishServers;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationGroups(p_virtualserverid uuid)
RETURNS SETOF ReplicationGroups AS $$
SELECT * FROM ReplicationGroups
WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationGroupsForAServer(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF ReplicationGroups AS $$
SELECT g.* FROM ReplicationGroups g JOIN ReplicationGroupMembership m ON m."virtualserverid" = g."virtualserverid" AND m."replicationgroupid" = g."replicationgroupid"
WHERE g."virtualserverid" = p_virtualserverid AND m."serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationMapFamilies(p_virtualserverid uuid, p_type integer)
RETURNS SETOF ReplicationMapFamilies AS $$
SELECT * FROM ReplicationMapFamilies WHERE "virtualserverid" = p_virtualserverid AND (p_type IS NULL OR p_type < 0 OR "type" = p_type) ORDER BY "name";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationMapFamiliesForAReplicationGroup(p_virtualserverid uuid, p_groupid uuid)
RETURNS SETOF ReplicationMapFamilies AS $$
SELECT * FROM ReplicationMapFamilies WHERE "virtualserverid" = p_virtualserverid AND "replicationgroupid" = p_groupid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationMapsForAMapFamily(p_familyid uuid, p_virtualserverid uuid)
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects WHERE "replicationmapfamilyid" = p_familyid AND "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationMapSystemEvents(p_virtualserverid uuid, p_replicationobjectid uuid)
RETURNS SETOF ReplicationObjectEvents AS $$
SELECT * FROM ReplicationObjectEvents WHERE "virtualserverid" = p_virtualserverid AND "replicationobjectid" = p_replicationobjectid AND "eventtype" = 0;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationObjectEvents(p_virtualserverid uuid, p_replicationobjectid uuid, p_eventtype integer)
RETURNS SETOF ReplicationObjectEvents AS $$
SELECT * FROM ReplicationObjectEvents
WHERE "virtualserverid" = p_virtualserverid AND "replicationobjectid" = p_replicationobjectid AND "eventtype" = p_eventtype;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationObjectLists(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid)
RETURNS SETOF ReplicationObjectLists AS $$
SELECT * FROM ReplicationObjectLists
WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "replicationobjectid" = p_replicationobjectid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationObjects()
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationObjectServersForAReplicationObject(p_replicationobjectid uuid, p_localfamilyid uuid, p_virtualserverid uuid)
RETURNS SETOF ReplicationObjectServers AS $$
SELECT * FROM ReplicationObjectServers
WHERE "replicationobjectid" = p_replicationobjectid AND "localfamilyid" = p_localfamilyid AND "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationObjectsForASingleServer(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF ReplicationObjects AS $$
SELECT m.* FROM ReplicationObjects m WHERE m."virtualserverid" = p_virtualserverid AND EXISTS (SELECT 1 FROM ReplicationObjectServers s WHERE s."replicationobjectid" = m."replicationobjectid" AND s."serverid" = p_serverid);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationObjectsForAVirtualServer(p_virtualserverid uuid)
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects
WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationPackageEvents(p_packageid uuid, p_virtualserverid uuid)
RETURNS SETOF ReplicationPackageEvents AS $$
SELECT * FROM ReplicationPackageEvents WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid ORDER BY "sequencenumber";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationPackages()
RETURNS SETOF ReplicationPackages AS $$
SELECT * FROM ReplicationPackages;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationPackagesForAPublishServer(p_virtualserverid uuid)
RETURNS SETOF ReplicationPackages AS $$
SELECT * FROM ReplicationPackages
WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION GetAllReplicationPackagesForAReplicationObject(p_replicationobjectid uuid)
RETURNS SETOF ReplicationPackages AS $$
SELECT * FROM ReplicationPackages
WHERE "replicationobjectid" = p_replicationobjectid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationPackagesForASite(p_virtualserverid uuid, p_siteid uuid)
RETURNS SETOF ReplicationPackages AS $$
SELECT * FROM ReplicationPackages WHERE "virtualserverid" = p_virtualserverid AND "siteid" = p_siteid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationQueueItems(p_virtualserverid uuid, p_direction integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid
  AND (p_direction = 2 OR "replicationdirection" = p_direction) ORDER BY "createddate", "packagesequencenumber";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationQueueItemsForAWebSite(p_virtualserverid uuid, p_webid uuid, p_direction integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "webid" = p_webid AND (p_direction = 2 OR "replicationdirection" = p_direction);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationQueueItemsForServer(p_virtualserverid uuid, p_direction integer, p_serverid integer, p_packagecount integer, p_filterstate boolean, p_filterstateexclude boolean, p_state integer, p_includeconflicts boolean, p_highpriorityonly boolean, p_filteronpackagesequencekey boolean, p_packagesequencekey text, p_replicationmapfamilyid uuid)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems
WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid
  AND (p_direction = 2 OR "replicationdirection" = p_direction)
  AND (NOT p_filterstate OR (CASE WHEN p_filterstateexclude THEN "state" <> p_state ELSE "state" = p_state END))
  AND (p_includeconflicts OR NOT COALESCE("containsconflict", false))
  AND (NOT p_highpriorityonly OR "priority" > 0)
  AND (NOT p_filteronpackagesequencekey OR "packagesequencekey" = p_packagesequencekey)
  AND (p_replicationmapfamilyid IS NULL OR p_replicationmapfamilyid = '00000000-0000-0000-0000-000000000000' OR "replicationmapfamilyid" = p_replicationmapfamilyid)
ORDER BY "priority" DESC, "createddate", "packagesequencenumber"
LIMIT CASE WHEN p_packagecount > 0 THEN p_packagecount END;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationQueueItemsForServerPullOnly(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid AND "replicationdirection" = 1 AND "state" = 0;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicationQueueItemsWithConflicts(p_virtualserverid uuid)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND COALESCE("containsconflict", false);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllReplicatorEvents(p_sharepointversion text)
RETURNS SETOF ReplicatorEvents AS $$
SELECT * FROM ReplicatorEvents
WHERE "sharepointversion" = p_sharepointversion;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllRuleProviders(p_virtualserverid uuid)
RETURNS SETOF RuleProviders AS $$
SELECT * FROM RuleProviders WHERE "virtualserverid" = p_virtualserverid ORDER BY "uiorder";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllRules(p_virtualserverid uuid, p_ownerid uuid)
RETURNS SETOF Rules AS $$
SELECT * FROM Rules
WHERE "virtualserverid" = p_virtualserverid AND "ownerid" = p_ownerid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllServers(p_virtualserverid uuid)
RETURNS SETOF Servers AS $$
SELECT * FROM Servers
WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllServersForReplicationObject(p_replicationobjectid uuid, p_localfamilyid uuid)
RETURNS SETOF Servers AS $$
SELECT s.* FROM Servers s JOIN ReplicationObjectServers r ON r."serverid" = s."serverid" AND r."virtualserverid" = s."virtualserverid" WHERE r."replicationobjectid" = p_replicationobjectid AND r."localfamilyid" = p_localfamilyid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllSharePointEventsForAReplicationObject(p_replicationobjectid uuid)
RETURNS SETOF SharePointEvents AS $$
SELECT * FROM SharePointEvents WHERE "replicationobjectid" = p_replicationobjectid ORDER BY "createddate";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllSiteReplicationQueueItemsWithConflicts(p_virtualserverid uuid, p_webid uuid, p_direction integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "webid" = p_webid AND (p_direction = 2 OR "replicationdirection" = p_direction) AND COALESCE("containsconflict", false);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllSupportedWSSVersions()
RETURNS SETOF SupportedWSSVersions AS $$
SELECT * FROM SupportedWSSVersions;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllTransportJobsForEngine(p_enginename text)
RETURNS SETOF TransportJobs AS $$
SELECT * FROM TransportJobs WHERE "enginename" = p_enginename;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllTransports(p_virtualserverid uuid)
RETURNS SETOF Transports AS $$
SELECT * FROM Transports
WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllTransportsForServer(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF Transports AS $$
SELECT * FROM Transports
WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllUnmatchedSharePointEvents(p_virtualserverid uuid, p_getpreprocessedonly integer)
RETURNS SETOF SharePointEvents AS $$
SELECT * FROM SharePointEvents
WHERE "virtualserverid" = p_virtualserverid AND "replicationobjectid" IS NULL AND NOT COALESCE("processed", false)
  AND (p_getpreprocessedonly = 0 OR COALESCE("preprocessingrequired", false))
ORDER BY "createddate", "eventid";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getAllUserMappings(p_virtualserverid uuid)
RETURNS SETOF UserMappings AS $$
SELECT * FROM UserMappings
WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getCancelledReplicationPackages(p_virtualserverid uuid)
RETURNS SETOF ReplicationPackages AS $$
-- The cancelled and the soft deleted packages (PublishServer.ClearCancelledAndDeletedPackages purges them).
SELECT * FROM ReplicationPackages WHERE "virtualserverid" = p_virtualserverid AND ("status" = -1000 OR "deleted");
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getClasses()
RETURNS TABLE ("Id" text, "FullName" text) AS $$
SELECT ClassId, concat_ws(', ', ClassName, AssemblyName) FROM Classes;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getConnectionUpdatedPackages(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF ReplicationPackages AS $$
SELECT p.* FROM ReplicationPackages p WHERE p."virtualserverid" = p_virtualserverid AND COALESCE(p."connectionsupdated", false) AND EXISTS (SELECT 1 FROM PackageConnections c WHERE c."packageid" = p."packageid" AND c."serverid" = p_serverid);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getCustomizedMapCount(p_virtualserverid uuid, p_mapfamilyid uuid)
RETURNS integer AS $$
SELECT count(*)::integer FROM ReplicationObjects WHERE "virtualserverid" = p_virtualserverid AND "replicationmapfamilyid" = p_mapfamilyid AND NOT COALESCE("inheritparentsettings", true);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getEnableKPIPushToMonitor()
RETURNS boolean AS $$
SELECT "enablekpipushtomonitor" <> 0 FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getEnableMinimalHooksMode()
RETURNS boolean AS $$
SELECT "enableminimalhooksmode" <> 0 FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getEntitiesByClassId(p_classid text)
RETURNS SETOF Entities AS $$
SELECT * FROM Entities WHERE classid = p_classid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getEntitiesByParentId(p_parentid text)
RETURNS SETOF Entities AS $$
SELECT * FROM Entities WHERE parentid = p_parentid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getEntitiesByParentIdAndClassId(p_parentid text, p_classid text)
RETURNS SETOF Entities AS $$
SELECT * FROM Entities WHERE parentid = p_parentid AND classid = p_classid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getEntity(p_entityid text, p_parentid text)
RETURNS SETOF Entities AS $$
SELECT * FROM Entities WHERE entityid = p_entityid AND parentid = COALESCE(p_parentid, '');
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getFilteredEvents(p_virtualserverid uuid, p_replicationobjectid uuid, p_localfamilyid uuid, p_repositoryid text, p_parentrepositoryid text, p_event integer, p_queuesetname text, p_sequencekey text, p_eventintervalstart timestamp, p_eventintervalend timestamp, p_processed boolean)
RETURNS SETOF SharePointEvents AS $$
SELECT * FROM SharePointEvents
WHERE "virtualserverid" = p_virtualserverid
  AND (p_replicationobjectid IS NULL OR "replicationobjectid" = p_replicationobjectid)
  AND (p_localfamilyid IS NULL OR "localfamilyid" = p_localfamilyid)
  AND (p_repositoryid IS NULL OR "repositoryid" = p_repositoryid)
  AND (p_parentrepositoryid IS NULL OR "parentrepositoryid" = p_parentrepositoryid)
  AND (p_event IS NULL OR "event" = p_event)
  AND (p_queuesetname IS NULL OR "queuesetname" = p_queuesetname)
  AND (p_sequencekey IS NULL OR "sequencekey" = p_sequencekey)
  AND (p_eventintervalstart IS NULL OR "createddate" >= p_eventintervalstart)
  AND (p_eventintervalend IS NULL OR "createddate" <= p_eventintervalend)
  AND (p_processed IS NULL OR COALESCE("processed", false) = p_processed)
ORDER BY "createddate";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getFilteredPackagesErrorCount(p_virtualserverid uuid, p_webid uuid, p_replicationgroupid uuid, p_serverid integer, p_localfamilyid uuid, p_packagestate integer, p_modified timestamp, p_replicationdirection integer, p_classification uuid, p_classificationqueueid integer, p_localstatus integer, p_remotestatus integer, p_mapname text, p_queuesetname text, p_sequencekey text)
RETURNS integer AS $$
SELECT count(*)::integer FROM ReplicationPackages p
WHERE p."status" = -3 AND p."virtualserverid" = p_virtualserverid
  AND (p_localfamilyid IS NULL OR p_localfamilyid = '00000000-0000-0000-0000-000000000000' OR p."localfamilyid" = p_localfamilyid)
  AND (p_webid IS NULL OR p_webid = '00000000-0000-0000-0000-000000000000' OR p."webid" = p_webid)
  AND (p_packagestate IS NULL OR p_packagestate = -100 OR p."state" = p_packagestate)
  AND (p_modified IS NULL OR p."modified" >= p_modified)
  AND (p_replicationdirection IS NULL OR p_replicationdirection = 2 OR p."direction" = p_replicationdirection)
  AND (p_classification IS NULL OR p_classification = '00000000-0000-0000-0000-000000000000' OR p."classificationid" = p_classification)
  AND (p_localstatus IS NULL OR p_localstatus = -4 OR p."status" = p_localstatus)
  AND (p_mapname IS NULL OR p_mapname = '' OR p."mapname" = p_mapname)
  AND (p_queuesetname IS NULL OR p_queuesetname = '' OR p."queuesetname" = p_queuesetname)
  AND (p_sequencekey IS NULL OR p_sequencekey = '' OR p."sequencekey" = p_sequencekey)
  AND (p_serverid IS NULL OR p_serverid <= 0 OR EXISTS (SELECT 1 FROM ReplicationQueueItems q WHERE q."packageid" = p."packageid" AND q."serverid" = p_serverid))
  AND (p_replicationgroupid IS NULL OR p_replicationgroupid = '00000000-0000-0000-0000-000000000000' OR EXISTS (SELECT 1 FROM ReplicationQueueItems q
        JOIN ReplicationGroupMembership g ON g."serverid" = q."serverid" AND g."virtualserverid" = q."virtualserverid"
        WHERE q."packageid" = p."packageid" AND g."replicationgroupid" = p_replicationgroupid));
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getFilteredReplicationPackages(p_virtualserverid uuid, p_webid uuid, p_replicationgroupid uuid, p_serverid integer, p_localfamilyid uuid, p_packagestate integer, p_modified timestamp, p_replicationdirection integer, p_classification uuid, p_classificationqueueid integer, p_localstatus integer, p_remotestatus integer, p_mapname text, p_queuesetname text, p_sequencekey text, p_debuglevel integer, p_rowcount integer)
RETURNS SETOF ReplicationPackages AS $$
SELECT p.* FROM ReplicationPackages p
WHERE p."virtualserverid" = p_virtualserverid
  AND (p_localfamilyid IS NULL OR p_localfamilyid = '00000000-0000-0000-0000-000000000000' OR p."localfamilyid" = p_localfamilyid)
  AND (p_webid IS NULL OR p_webid = '00000000-0000-0000-0000-000000000000' OR p."webid" = p_webid)
  AND (p_packagestate IS NULL OR p_packagestate = -100 OR p."state" = p_packagestate)
  AND (p_modified IS NULL OR p."modified" >= p_modified)
  AND (p_replicationdirection IS NULL OR p_replicationdirection = 2 OR p."direction" = p_replicationdirection)
  AND (p_classification IS NULL OR p_classification = '00000000-0000-0000-0000-000000000000' OR p."classificationid" = p_classification)
  AND (p_localstatus IS NULL OR p_localstatus = -4 OR p."status" = p_localstatus)
  AND (p_mapname IS NULL OR p_mapname = '' OR p."mapname" = p_mapname)
  AND (p_queuesetname IS NULL OR p_queuesetname = '' OR p."queuesetname" = p_queuesetname)
  AND (p_sequencekey IS NULL OR p_sequencekey = '' OR p."sequencekey" = p_sequencekey)
  AND (p_serverid IS NULL OR p_serverid <= 0 OR EXISTS (SELECT 1 FROM ReplicationQueueItems q WHERE q."packageid" = p."packageid" AND q."serverid" = p_serverid))
  AND (p_replicationgroupid IS NULL OR p_replicationgroupid = '00000000-0000-0000-0000-000000000000' OR EXISTS (SELECT 1 FROM ReplicationQueueItems q
        JOIN ReplicationGroupMembership g ON g."serverid" = q."serverid" AND g."virtualserverid" = q."virtualserverid"
        WHERE q."packageid" = p."packageid" AND g."replicationgroupid" = p_replicationgroupid))
ORDER BY p."createddate" DESC
LIMIT CASE WHEN p_rowcount > 0 THEN p_rowcount END;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getFilteredReplicationQueueItemsForServer(p_virtualserverid uuid, p_serverid integer, p_direction integer, p_status integer, p_state integer, p_mapname text, p_queuesetname text)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT q.* FROM ReplicationQueueItems q LEFT JOIN ReplicationPackages p ON p."packageid" = q."packageid" AND p."virtualserverid" = q."virtualserverid"
WHERE q."virtualserverid" = p_virtualserverid AND q."serverid" = p_serverid
  AND (p_direction IS NULL OR p_direction = 2 OR q."replicationdirection" = p_direction)
  AND (p_status IS NULL OR p_status = -3 OR q."status" = p_status OR (p_status = -5 AND q."status" <> 2))
  AND (p_state IS NULL OR p_state = -2 OR q."state" = p_state)
  AND (p_mapname IS NULL OR p_mapname = '' OR p."mapname" = p_mapname)
  AND (p_queuesetname IS NULL OR p_queuesetname = '' OR q."queuesetname" = p_queuesetname)
ORDER BY q."createddate";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getKPISetAlertChannels(p_kpisetid uuid)
RETURNS bytea AS $$
SELECT "kpisetalertchannels" FROM KPISets WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getKPISetAlertTriggers(p_kpisetid uuid)
RETURNS bytea AS $$
SELECT "kpisetalerttriggers" FROM KPISets WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getKPISetResultant(p_kpisetid uuid)
RETURNS bytea AS $$
SELECT "kpisetresultant" FROM KPISets WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getKPISetResultantVersion(p_kpisetid uuid)
RETURNS text AS $$
SELECT "kpisetresultantversion" FROM KPISets WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getKPISetsByEngineName(p_enginename text)
RETURNS SETOF KPISets AS $$
SELECT * FROM KPISets
WHERE "enginename" = p_enginename;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getKPISetsForLocalFarm()
RETURNS SETOF KPISets AS $$
SELECT k.* FROM KPISets k WHERE k."farmid" IS NOT DISTINCT FROM (SELECT "farmid" FROM ReplicatorConfig LIMIT 1);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getKPISetState(p_kpisetid uuid)
RETURNS bytea AS $$
SELECT "kpisetstate" FROM KPISets WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getLastAttemptKPIPushToMonitor()
RETURNS timestamp AS $$
SELECT "lastattemptkpipushtomonitor" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getLastProcessedDetails(p_virtualserverid uuid, p_originalwebappid uuid, p_localfamilyid uuid, p_sequencekey text, OUT p_lastprocessedpackageid uuid, OUT p_lastprocessedsequencenumber bigint)
RETURNS record AS $$
SELECT COALESCE((SELECT "lastprocessedpackageid" FROM SequenceKeys WHERE "virtualserverid" = p_virtualserverid AND "sequencekey" = p_sequencekey), '00000000-0000-0000-0000-000000000000'),
       COALESCE((SELECT "lastprocessedsequencenumber" FROM SequenceKeys WHERE "virtualserverid" = p_virtualserverid AND "sequencekey" = p_sequencekey), 0);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getLastSuccessKPIPushToMonitor()
RETURNS timestamp AS $$
SELECT "lastsuccesskpipushtomonitor" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getLicense()
RETURNS bytea AS $$
SELECT "license" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getLicenseRefreshDate()
RETURNS timestamp AS $$
SELECT "licenserefreshdate" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getLocalAdminUser()
RETURNS TABLE("LocalAdminUserName" text, "LocalAdminPassword" text) AS $$
SELECT "localadminusername", "localadminpassword" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getNextProcessedDetails(p_virtualserverid uuid, p_originalwebappid uuid, p_localfamilyid uuid, p_mapfamilyid uuid, p_sequencekey text, INOUT p_systemneutralsequencekey text, OUT p_nextsequencenumber bigint, OUT p_lastprocessedpackageid uuid, OUT p_lastprocessedsequencenumber bigint)
RETURNS record AS $$
-- The sequence key is registered on first use; the next number is the one after the last processed.
BEGIN
    INSERT INTO SequenceKeys ("virtualserverid", "sequencekey", "originalwebappid", "localfamilyid", "mapfamilyid", "systemneutralsequencekey",
        "lastprocessedsequencenumber", "nextsequencenumber", "lastprocessedpackageid")
    VALUES (p_virtualserverid, p_sequencekey, p_originalwebappid, p_localfamilyid, p_mapfamilyid, p_systemneutralsequencekey, 0, 1, '00000000-0000-0000-0000-000000000000')
    ON CONFLICT DO NOTHING;
    SELECT COALESCE("systemneutralsequencekey", p_systemneutralsequencekey), "nextsequencenumber", "lastprocessedpackageid", "lastprocessedsequencenumber"
    INTO p_systemneutralsequencekey, p_nextsequencenumber, p_lastprocessedpackageid, p_lastprocessedsequencenumber
    FROM SequenceKeys WHERE "virtualserverid" = p_virtualserverid AND "sequencekey" = p_sequencekey;
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION getOldestPackageCreationDate(p_webapplicationid uuid, p_direction integer)
RETURNS timestamp AS $$
SELECT min("createddate") FROM ReplicationPackages WHERE "virtualserverid" = p_webapplicationid AND "direction" = p_direction AND "status" = 0;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getOutboundReplicationQueueItemsForServerThatAreAwaitingStateUpdate(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid AND "replicationdirection" = 0 AND "state" = 4 AND "status" = 0;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getPackageConnections(p_webapplicationid uuid, p_packageid uuid, p_modified timestamp DEFAULT NULL)
RETURNS SETOF PackageConnections AS $$
SELECT * FROM PackageConnections WHERE "webapplicationid" = p_webapplicationid AND (p_packageid IS NULL OR "packageid" = p_packageid)
  AND (p_modified IS NULL OR "modified" >= p_modified);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getPackageHistoryEvents(p_webapplicationid uuid, p_packageid uuid, p_historytime timestamp DEFAULT NULL)
RETURNS SETOF PackageHistory AS $$
SELECT * FROM PackageHistory WHERE "webapplicationid" = p_webapplicationid AND "packageid" = p_packageid
  AND (p_historytime IS NULL OR "historytime" >= p_historytime) ORDER BY "sequencenumber";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getPerformanceCounter(p_serverid integer, p_virtualserverid uuid, p_type integer)
RETURNS SETOF PerformanceCounters AS $$
-- A stored type (Hourly 1, Daily 2, Custom 3): the connection's latest snapshot of it.
(SELECT * FROM PerformanceCounters
WHERE "serverid" = p_serverid AND "virtualserverid" = p_virtualserverid AND "type" = p_type
ORDER BY "createddate" DESC, "id" DESC LIMIT 1)
UNION ALL
-- Current (0) is not stored: the connection's totals as they stand, from its packages that the engine has finished
-- with (Completed), by their direction (outbound 0, inbound 1), counted since the first of them.
SELECT min(c."created"), NULL, getutcdate(), p_serverid,
    COALESCE(sum(p."eventcount") FILTER (WHERE p."direction" = 1), 0), COALESCE(sum(p."eventcount") FILTER (WHERE p."direction" = 0), 0),
    0::bigint, 0::bigint,
    count(*) FILTER (WHERE p."direction" = 1), count(*) FILTER (WHERE p."direction" = 0),
    COALESCE(sum(c."datatransferredsize") FILTER (WHERE p."direction" = 1), 0)::bigint, COALESCE(sum(c."datatransferredsize") FILTER (WHERE p."direction" = 0), 0)::bigint,
    p_type, p_virtualserverid
FROM PackageConnections c JOIN ReplicationPackages p ON p."packageid" = c."packageid" AND p."virtualserverid" = c."webapplicationid"
WHERE c."webapplicationid" = p_virtualserverid AND c."serverid" = p_serverid AND p."status" = 1 HAVING p_type = 0;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getPublishServerPackageProcessingStats(p_virtualserverid uuid, p_packagethreshold integer, OUT p_outboundlastpackage timestamp, OUT p_outboundpackagecountactive integer, OUT p_outboundpackagecountcompleted integer, OUT p_outboundpackagecountwarning integer, OUT p_outboundpackagecounttransferred integer, OUT p_outboundpackagecountunknown integer, OUT p_outboundpackagecounterror integer, OUT p_inboundlastpackage timestamp, OUT p_inboundpackagecountactive integer, OUT p_inboundpackagecountcompleted integer, OUT p_inboundpackagecountwarning integer, OUT p_inboundpackagecounttransferred integer, OUT p_inboundpackagecountunknown integer, OUT p_inboundpackagecounterror integer, OUT p_inboundpackagecountconflict integer)
RETURNS record AS $$
SELECT max("createddate") FILTER (WHERE "direction" = 0),
       count(*) FILTER (WHERE "direction" = 0 AND "status" = 0)::integer, count(*) FILTER (WHERE "direction" = 0 AND "status" = 1)::integer,
       count(*) FILTER (WHERE "direction" = 0 AND "status" = -1)::integer, count(*) FILTER (WHERE "direction" = 0 AND "status" = -5)::integer,
       count(*) FILTER (WHERE "direction" = 0 AND "status" = -4)::integer, count(*) FILTER (WHERE "direction" = 0 AND "status" = -3)::integer,
       max("createddate") FILTER (WHERE "direction" = 1),
       count(*) FILTER (WHERE "direction" = 1 AND "status" = 0)::integer, count(*) FILTER (WHERE "direction" = 1 AND "status" = 1)::integer,
       count(*) FILTER (WHERE "direction" = 1 AND "status" = -1)::integer, count(*) FILTER (WHERE "direction" = 1 AND "status" = -5)::integer,
       count(*) FILTER (WHERE "direction" = 1 AND "status" = -4)::integer, count(*) FILTER (WHERE "direction" = 1 AND "status" = -3)::integer,
       count(*) FILTER (WHERE "direction" = 1 AND "status" = -2)::integer
-- The packages created in the last p_packagethreshold hours (the History tab's time interval), all of them for -1.
FROM ReplicationPackages WHERE "virtualserverid" = p_virtualserverid
  AND (p_packagethreshold = -1 OR "createddate" >= getutcdate() - p_packagethreshold * interval '1 hour');
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getQueueItemsThatNeedTransfer(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid AND "replicationdirection" = 1 AND "state" BETWEEN 2 AND 4 ORDER BY "createddate";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getQueueTransferCount(p_serverid integer)
RETURNS integer AS $$
SELECT count(*)::integer FROM ReplicationQueueItems WHERE "serverid" = p_serverid AND "state" IN (1, 3);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getRDCLockCount(p_virtualserverid uuid, p_cachefile text)
RETURNS integer AS $$
SELECT count(*)::integer FROM RDCCacheLocks WHERE virtualserverid = p_virtualserverid AND cachefile = p_cachefile;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationGroupMembership(p_virtualserverid uuid, p_replicationgroupid uuid)
RETURNS SETOF ReplicationGroupMembership AS $$
SELECT * FROM ReplicationGroupMembership
WHERE "virtualserverid" = p_virtualserverid AND "replicationgroupid" = p_replicationgroupid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationMapByMapID(p_virtualserverid uuid, p_localfamilyid uuid, p_mapid uuid, p_maptype integer)
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "replicationobjectid" = p_mapid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationMapByMapType(p_maptype integer)
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects WHERE "type" = p_maptype;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationObjectForASite(p_virtualserverid uuid, p_siteid uuid)
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects
WHERE "virtualserverid" = p_virtualserverid AND "siteid" = p_siteid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationObjectsForAVirtualServer(p_virtualserverid uuid)
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects
WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationObjectsForAWebSite(p_virtualserverid uuid, p_webid uuid)
RETURNS SETOF ReplicationObjects AS $$
SELECT * FROM ReplicationObjects
WHERE "virtualserverid" = p_virtualserverid AND "webid" = p_webid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationPackageCountByStatus(p_virtualserverid uuid, p_replicationdirection integer, p_localstatus integer DEFAULT NULL, p_remotestatus integer DEFAULT NULL)
RETURNS integer AS $$
SELECT count(*)::integer FROM ReplicationPackages p WHERE p."virtualserverid" = p_virtualserverid AND p."direction" = p_replicationdirection
  AND (p_localstatus IS NULL OR p."status" = p_localstatus)
  AND (p_remotestatus IS NULL OR EXISTS (SELECT 1 FROM PackageConnections c WHERE c."webapplicationid" = p_virtualserverid AND c."packageid" = p."packageid" AND c."remotestatus" = p_remotestatus));
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicationReport(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationmapfamilyid uuid, p_siteid uuid, p_webid uuid, p_listid uuid, p_serverid integer)
RETURNS SETOF ReplicationReports AS $$
SELECT * FROM ReplicationReports WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "replicationmapfamilyid" = p_replicationmapfamilyid
  AND "siteid" = p_siteid AND "webid" = p_webid AND "listid" = p_listid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicatorAdminFarmID()
RETURNS uuid AS $$
SELECT "adminfarmid" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicatorAdminFarmName()
RETURNS text AS $$
SELECT "adminfarmname" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicatorAdminFarmReportingEmailAddresses()
RETURNS text AS $$
SELECT "adminfarmreportingemailaddresses" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicatorDataStore(p_replicatordatastoreid uuid)
RETURNS SETOF ReplicatorDataStore AS $$
SELECT * FROM ReplicatorDataStore WHERE replicatordatastoreid = p_replicatordatastoreid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicatorFarmAdminProxyWebAppId()
RETURNS uuid AS $$
SELECT "farmsettingsproxywebappid" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicatorFarmFriendlyName()
RETURNS text AS $$
SELECT "farmfriendlyname" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getReplicatorFarmID()
RETURNS uuid AS $$
SELECT "farmid" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getRuleConditionsAndActions(p_virtualserverid uuid, p_ruleid uuid)
RETURNS SETOF Rules AS $$
SELECT * FROM Rules
WHERE "virtualserverid" = p_virtualserverid AND "ruleid" = p_ruleid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getRuleProviders(p_providertype integer)
RETURNS SETOF RuleProviders AS $$
SELECT * FROM RuleProviders WHERE "providertype" = p_providertype ORDER BY "uiorder";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getRules(p_virtualserverid uuid, p_localfamilyid uuid, p_ownerid uuid, p_processlocation smallint)
RETURNS SETOF Rules AS $$
SELECT * FROM Rules
WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "ownerid" = p_ownerid AND "processlocation" = p_processlocation;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getSequenceKeyDetails(p_virtualserverid uuid, p_localfamilyid uuid, p_mapfamilyid uuid, p_direction integer)
RETURNS SETOF SequenceKeys AS $$
SELECT * FROM SequenceKeys WHERE "virtualserverid" = p_virtualserverid
  AND (p_localfamilyid IS NULL OR "localfamilyid" = p_localfamilyid) AND (p_mapfamilyid IS NULL OR "mapfamilyid" = p_mapfamilyid);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getServerBindings(p_virtualserverid uuid, p_serverid integer)
RETURNS SETOF ServerBindings AS $$
SELECT * FROM ServerBindings
WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getServerStats(p_virtualserverid uuid, p_serverid integer)
RETURNS TABLE("VirtualServerID" uuid, "Name" text, "EnableInbound" boolean, "EnableOutbound" boolean, "InBoundCurrentServerCount" integer, "OutBoundCurrentServerCount" integer, "InBoundServerCount" integer, "OutBoundServerCount" integer, "LastPackageProcessingTime" timestamp, "InBoundDepth" integer, "OutBoundDepth" integer, "InBoundAverageProcessingTime" real, "OutBoundAverageProcessingTime" real, "ConflictCount" integer) AS $$
SELECT s."virtualserverid", s."name", s."enableinbound", s."enableoutbound",
    (SELECT count(*)::integer FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 1 AND q."state" NOT IN (8)),
    (SELECT count(*)::integer FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 0 AND q."state" NOT IN (8)),
    (SELECT count(*)::integer FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 1),
    (SELECT count(*)::integer FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 0),
    -- The time the connection's last package was taken on (its package connections); no package: the column's 1753-01-01.
    COALESCE((SELECT max(c."created") FROM PackageConnections c WHERE c."webapplicationid" = s."virtualserverid" AND c."serverid" = s."serverid"),
        s."lastpackageprocessingtime", s."lastprocesstime"),
    (SELECT count(*)::integer FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 1 AND q."status" = 0),
    (SELECT count(*)::integer FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 0 AND q."status" = 0),
    (SELECT COALESCE(avg(extract(epoch FROM q."applieddate" - q."createddate")), 0)::real FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 1 AND q."applieddate" IS NOT NULL),
    (SELECT COALESCE(avg(extract(epoch FROM q."downloadcompletiondate" - q."createddate")), 0)::real FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND q."replicationdirection" = 0 AND q."downloadcompletiondate" IS NOT NULL),
    (SELECT count(*)::integer FROM ReplicationQueueItems q WHERE q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid" AND COALESCE(q."containsconflict", false))
FROM Servers s WHERE s."virtualserverid" = p_virtualserverid AND s."serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getSharePointEventRules(p_eventid uuid)
RETURNS SETOF SharePointEventRules AS $$
SELECT * FROM SharePointEventRules WHERE "eventid" = p_eventid ORDER BY "sequencenumber";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getSingleReplicationMapFamily(p_localfamilyid uuid, p_type integer)
RETURNS SETOF ReplicationMapFamilies AS $$
SELECT * FROM ReplicationMapFamilies WHERE "localfamilyid" = p_localfamilyid AND (p_type IS NULL OR p_type < 0 OR "type" = p_type);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getSingleReplicationPackage(p_virtualserverid uuid, p_packageid uuid)
RETURNS SETOF ReplicationPackages AS $$
SELECT * FROM ReplicationPackages WHERE "virtualserverid" = p_virtualserverid AND "packageid" = p_packageid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getStampedWSSVersion()
RETURNS text AS $$
SELECT "wssversion" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getTelemetry()
RETURNS boolean AS $$
SELECT "enabletelemetry" <> 0 FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getTornenorPassword()
RETURNS text AS $$
SELECT "tornenorpassword" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getTornenorUserName()
RETURNS text AS $$
SELECT "tornenorusername" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getTransferringQueueItems(p_watchdogthreshold integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "state" = 3 ORDER BY "downloadstarteddate";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getTransportJobsEngineById(p_enginename text, p_id uuid)
RETURNS SETOF TransportJobs AS $$
SELECT * FROM TransportJobs WHERE "enginename" = p_enginename AND "id" = p_id;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getUNCDefaultPath()
RETURNS TABLE("UNCPath" text, "UNCUserName" text, "UNCPassword" text) AS $$
SELECT "uncpath", "uncusername", "uncpassword" FROM ReplicatorConfig LIMIT 1;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getUnnotifiedQueueItems(p_virtualserverid uuid, p_serverid integer, p_pauseminutes text)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND NOT COALESCE("notified", false) AND "state" >= 4;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getUnProcessedReplicationPackages(p_virtualserverid uuid, p_includepreprocess boolean)
RETURNS SETOF ReplicationPackages AS $$
SELECT * FROM ReplicationPackages WHERE "virtualserverid" = p_virtualserverid AND COALESCE("needsattention", false) AND NOT COALESCE("deleted", false) ORDER BY "sequencekey", "sequencenumber";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getUserMapping(p_virtualserverid uuid, p_olduser text)
RETURNS SETOF UserMappings AS $$
SELECT * FROM UserMappings WHERE "virtualserverid" = p_virtualserverid AND "olduser" = p_olduser;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION getWorkItems(p_enginename text)
RETURNS SETOF WorkItems AS $$
SELECT * FROM WorkItems WHERE "enginename" = p_enginename ORDER BY "priority" DESC, "created";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertClassification(p_internalid uuid, p_webapplicationid uuid, p_id bigint, p_name text, p_queuenumber integer, p_usesecondaryurl boolean, p_defaultclassification boolean)
RETURNS SETOF Classifications AS $$
INSERT INTO Classifications ("internalid", "webapplicationid", "id", "name", "queuenumber", "usesecondaryurl", "defaultclassification")
VALUES (p_internalid, p_webapplicationid, p_id, p_name, p_queuenumber, p_usesecondaryurl, p_defaultclassification)
ON CONFLICT (internalid) DO UPDATE SET "webapplicationid" = EXCLUDED.webapplicationid, "id" = EXCLUDED.id, "name" = EXCLUDED.name, "queuenumber" = EXCLUDED.queuenumber, "usesecondaryurl" = EXCLUDED.usesecondaryurl, "defaultclassification" = EXCLUDED.defaultclassification
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertKPISet(p_kpisetid uuid, p_ownerid text, p_containerid uuid, p_farmid uuid, p_remotefarmid uuid, p_name text, p_enabled boolean, p_evaluationschedule integer, p_lastevaluated timestamp, p_treatfailsaswarnings boolean, p_enginename text, p_kpisetaccess smallint, p_kpisetengineaffinity smallint, p_enableenterprisemonitoringalerts boolean, p_version text)
RETURNS SETOF KPISets AS $$
INSERT INTO KPISets ("kpisetid", "ownerid", "containerid", "farmid", "remotefarmid", "name", "enabled", "evaluationschedule", "lastevaluated", "treatfailsaswarnings", "enginename", "kpisetaccess", "kpisetengineaffinity", "enableenterprisemonitoringalerts", "version")
VALUES (p_kpisetid, p_ownerid, p_containerid, p_farmid, p_remotefarmid, p_name, p_enabled, p_evaluationschedule, p_lastevaluated, p_treatfailsaswarnings, p_enginename, p_kpisetaccess, p_kpisetengineaffinity, p_enableenterprisemonitoringalerts, p_version)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertPackageConnection(p_webapplicationid uuid, p_packageid uuid, p_serverid integer, p_remotestate integer, p_remotestatus integer, p_remotepackagedata smallint, p_alertstate integer, p_alertstatus integer, p_alertpackagedata smallint, p_connectionstatus integer, p_connectionstatusmessage text, p_connectionupdateattempts integer, p_lastconnectionupdateattempt timestamp, p_lastconnectionconfirmationattempt timestamp, p_datatransferredsize bigint, p_redirected boolean, p_redirectedurl text, p_redirectedsiteid uuid, p_redirectedwebid uuid)
RETURNS SETOF PackageConnections AS $$
INSERT INTO PackageConnections ("webapplicationid", "packageid", "serverid", "remotestate", "remotestatus", "remotepackagedata", "alertstate", "alertstatus", "alertpackagedata", "connectionstatus", "connectionstatusmessage", "connectionupdateattempts", "lastconnectionupdateattempt", "lastconnectionconfirmationattempt", "datatransferredsize", "redirected", "redirectedurl", "redirectedsiteid", "redirectedwebid")
VALUES (p_webapplicationid, p_packageid, p_serverid, p_remotestate, p_remotestatus, p_remotepackagedata, p_alertstate, p_alertstatus, p_alertpackagedata, p_connectionstatus, p_connectionstatusmessage, p_connectionupdateattempts, p_lastconnectionupdateattempt, p_lastconnectionconfirmationattempt, p_datatransferredsize, p_redirected, p_redirectedurl, p_redirectedsiteid, p_redirectedwebid)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertPackageHistoryEvent(p_webapplicationid uuid, p_packageid uuid, p_serverid integer, p_historyevent smallint, p_packagestate integer, p_packagestatus integer, p_packagedatastate integer, p_historyeventdetails text, p_historyeventdata bigint, p_historyeventdate timestamp)
RETURNS void AS $$
INSERT INTO PackageHistory ("webapplicationid", "packageid", "serverid", "historyevent", "packagestate", "packagestatus", "packagedatastate",
    "historyeventdetails", "historyeventdata", "historytime", "historyeventcount", "sequencenumber")
VALUES (p_webapplicationid, p_packageid, p_serverid, p_historyevent, p_packagestate, p_packagestatus, p_packagedatastate,
    p_historyeventdetails, p_historyeventdata, p_historyeventdate, 1,
    (SELECT COALESCE(max("sequencenumber"), 0) + 1 FROM PackageHistory WHERE "packageid" = p_packageid));
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertPublishServer(p_remoteid uuid, p_virtualserverid uuid, p_name text, p_rootcontainerurl text, p_enabled boolean, p_captureevents boolean, p_processqueueitems boolean, p_packagedatapath text, p_cachepath text, p_schedulemilliseconds integer, p_lastprocesstime timestamp, p_maintenanceinterval integer, p_remapdomain boolean, p_remapdomainname text, p_transportpriority integer, p_remoteexportpath boolean, p_remoteusername text, p_remotepassword text, p_rdccacheenabled boolean, p_rdcdynamiccacheenabled boolean, p_importdirectorysize real, p_exportdirectorysize real, p_cachedirectorysize real, p_lastdirectorysizerefreshtime timestamp, p_remapuserlookup boolean, p_remapusertositeowner boolean, p_maxreplicatedeventsdays integer, p_passphrase text, p_maxreplicatedeventslogs integer, p_cleareventlogintervaltype integer, p_archiveeventloggingtype integer, p_archiveeventlogconfiguration text, p_defaultpackagefileformat smallint, p_typename text, p_assemblyname text, p_configuration text)
RETURNS SETOF PublishServers AS $$
INSERT INTO PublishServers ("remoteid", "virtualserverid", "name", "rootcontainerurl", "enabled", "captureevents", "processqueueitems", "packagedatapath", "cachepath", "schedulemilliseconds", "lastprocesstime", "maintenanceinterval", "remapdomain", "remapdomainname", "transportpriority", "remoteexportpath", "remoteusername", "remotepassword", "rdccacheenabled", "rdcdynamiccacheenabled", "importdirectorysize", "exportdirectorysize", "cachedirectorysize", "lastdirectorysizerefreshtime", "remapuserlookup", "remapusertositeowner", "maxreplicatedeventsdays", "passphrase", "maxreplicatedeventslogs", "cleareventlogintervaltype", "archiveeventloggingtype", "archiveeventlogconfiguration", "defaultpackagefileformat", "typename", "assemblyname", "configuration")
VALUES (p_remoteid, p_virtualserverid, p_name, p_rootcontainerurl, p_enabled, p_captureevents, p_processqueueitems, p_packagedatapath, p_cachepath, p_schedulemilliseconds, p_lastprocesstime, p_maintenanceinterval, p_remapdomain, p_remapdomainname, p_transportpriority, p_remoteexportpath, p_remoteusername, p_remotepassword, p_rdccacheenabled, p_rdcdynamiccacheenabled, p_importdirectorysize, p_exportdirectorysize, p_cachedirectorysize, p_lastdirectorysizerefreshtime, p_remapuserlookup, p_remapusertositeowner, p_maxreplicatedeventsdays, p_passphrase, p_maxreplicatedeventslogs, p_cleareventlogintervaltype, p_archiveeventloggingtype, p_archiveeventlogconfiguration, p_defaultpackagefileformat, p_typename, p_assemblyname, p_configuration)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicatedEvent(p_eventid uuid, p_webapplicationid uuid, p_serverid integer, p_replicationmapid uuid, p_packageid uuid, p_event integer, p_eventcapturetime timestamp, p_originatingeventid uuid, p_originatingwebapplication uuid, p_replicationdirection integer, p_description text, p_status integer, p_statusmessage text, p_statusdate timestamp, p_user text, p_siteid uuid, p_webid uuid, p_listid uuid, p_itemid integer, p_itemguid uuid, p_itemname text, p_queuesetname text, p_classificationid uuid, p_packagesequencekey text, p_packagesequencenumber bigint)
RETURNS void AS $$
INSERT INTO ReplicatedEvents ("eventid", "webapplicationid", "serverid", "replicationmapid", "packageid", "event", "eventcapturetime", "originatingeventid", "originatingwebapplication", "replicationdirection", "description", "status", "statusmessage", "statusdate", "user", "siteid", "webid", "listid", "itemid", "itemguid", "itemname", "queuesetname", "classificationid", "packagesequencekey", "packagesequencenumber") VALUES (p_eventid, p_webapplicationid, p_serverid, p_replicationmapid, p_packageid, p_event, p_eventcapturetime, p_originatingeventid, p_originatingwebapplication, p_replicationdirection, p_description, p_status, p_statusmessage, p_statusdate, p_user, p_siteid, p_webid, p_listid, p_itemid, p_itemguid, p_itemname, p_queuesetname, p_classificationid, p_packagesequencekey, p_packagesequencenumber);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationEvent(p_replicationobjectid uuid, p_localfamilyid uuid, p_specificserver text, p_virtualserverid uuid, p_siteid uuid, p_webid uuid, p_websitetemplateid integer, p_listid uuid, p_listtemplatetype integer, p_listbasetype integer, p_itemid integer, p_itemguid uuid, p_itemname text, p_lockguid uuid, p_lockstring text, p_sourcedata text, p_event integer, p_subevent integer, p_description text, p_userid text, p_modifeddate timestamp, p_processed boolean, p_processeddatetime timestamp, p_previousmodifieddate timestamp, p_size integer, p_sourceserverid integer, p_listtitle text, p_parentlistid text, p_parentlistitemid text, p_createddate timestamp, p_version text, p_cascadeevent boolean, p_origineventid uuid, p_origineventcapturetime timestamp, p_originwebapplication text, p_queuesetname text, p_previousname text, p_forceadd boolean, p_hooklocation integer, p_preprocessingrequired boolean, p_eventsettings text, p_sequencekey text, p_classificationid uuid, p_targetid text, p_existingeventid uuid)
RETURNS void AS $$
-- An event already matched to a map (ReplicationObjectId); an existing event given by ExistingEventID is replaced.
DELETE FROM SharePointEvents WHERE "eventid" = p_existingeventid;
INSERT INTO SharePointEvents ("eventid", "replicationobjectid", "localfamilyid", "specificserver", "virtualserverid", "siteid", "webid", "websitetemplateid", "listid", "listtemplatetype", "listbasetype", "itemid", "itemguid", "itemname", "lockguid", "lockstring", "sourcedata", "event", "subevent", "description", "userid", "modifeddate", "processed", "processeddatetime", "previousmodifieddate", "size", "sourceserverid", "listtitle", "parentlistid", "parentlistitemid", "createddate", "version", "cascadeevent", "origineventid", "origineventcapturetime", "originwebapplication", "queuesetname", "previousname", "forceadd", "hooklocation", "preprocessingrequired", "eventsettings", "sequencekey", "classificationid", "targetid")
VALUES (COALESCE(p_existingeventid, gen_random_uuid()), p_replicationobjectid, p_localfamilyid, p_specificserver, p_virtualserverid, p_siteid, p_webid, p_websitetemplateid, p_listid, p_listtemplatetype, p_listbasetype, p_itemid, p_itemguid, p_itemname, p_lockguid, p_lockstring, p_sourcedata, p_event, p_subevent, p_description, p_userid, p_modifeddate, p_processed, p_processeddatetime, p_previousmodifieddate, p_size, p_sourceserverid, p_listtitle, p_parentlistid, p_parentlistitemid, p_createddate, p_version, p_cascadeevent, p_origineventid, p_origineventcapturetime, p_originwebapplication, p_queuesetname, p_previousname, p_forceadd, p_hooklocation, p_preprocessingrequired, p_eventsettings, p_sequencekey, p_classificationid, p_targetid);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationGroup(p_virtualserverid uuid, p_replicationgroupid uuid, p_name text, p_allowcustombinding boolean, p_autoaddtonewconnections boolean, p_autoenabletwoway boolean, p_defaultgroup boolean, p_mode integer, p_templateserverid integer)
RETURNS SETOF ReplicationGroups AS $$
INSERT INTO ReplicationGroups ("virtualserverid", "replicationgroupid", "name", "allowcustombinding", "autoaddtonewconnections", "autoenabletwoway", "defaultgroup", "mode", "templateserverid")
VALUES (p_virtualserverid, p_replicationgroupid, p_name, p_allowcustombinding, p_autoaddtonewconnections, p_autoenabletwoway, p_defaultgroup, p_mode, p_templateserverid)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationGroupMember(p_virtualserverid uuid, p_replicationgroupid uuid, p_serverid integer)
RETURNS SETOF ReplicationGroupMembership AS $$
INSERT INTO ReplicationGroupMembership ("virtualserverid", "replicationgroupid", "serverid")
VALUES (p_virtualserverid, p_replicationgroupid, p_serverid)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationMapFamily(p_localfamilyid uuid, p_virtualserverid uuid, p_creationvirtualserverid uuid, p_type integer, p_replicationmapfamilyid uuid, p_siteid uuid, p_webid uuid, p_anchorrepositoryid text, p_name text, p_replicationgroupid uuid, p_replicationgroupname text, p_enabled boolean, p_parentenabled boolean, p_ispaused boolean, p_hidden boolean, p_masterfamily boolean, p_runrulesoncreationwaonly boolean, p_scheduletype integer, p_replicationschedule integer, p_manualreplicationpending boolean, p_viewpermissions integer, p_editpermissions integer, p_author text, p_editor text, p_created timestamp, p_modified timestamp, p_classificationid uuid, p_packagefileformat integer, p_maxeventcount integer, p_lasteventrowadded timestamp)
RETURNS SETOF ReplicationMapFamilies AS $$
INSERT INTO ReplicationMapFamilies ("localfamilyid", "virtualserverid", "creationvirtualserverid", "type", "replicationmapfamilyid", "siteid", "webid", "anchorrepositoryid", "name", "replicationgroupid", "replicationgroupname", "enabled", "parentenabled", "ispaused", "hidden", "masterfamily", "runrulesoncreationwaonly", "scheduletype", "replicationschedule", "manualreplicationpending", "viewpermissions", "editpermissions", "author", "editor", "created", "modified", "classificationid", "packagefileformat", "maxeventcount", "lasteventrowadded")
VALUES (p_localfamilyid, p_virtualserverid, p_creationvirtualserverid, p_type, p_replicationmapfamilyid, p_siteid, p_webid, p_anchorrepositoryid, p_name, p_replicationgroupid, p_replicationgroupname, p_enabled, p_parentenabled, p_ispaused, p_hidden, p_masterfamily, p_runrulesoncreationwaonly, p_scheduletype, p_replicationschedule, p_manualreplicationpending, p_viewpermissions, p_editpermissions, p_author, p_editor, p_created, p_modified, p_classificationid, p_packagefileformat, p_maxeventcount, p_lasteventrowadded)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationObject(p_replicationobjectid uuid, p_virtualserverid uuid, p_siteid uuid, p_webid uuid, p_anchorrepositoryid text, p_localfamilyid uuid, p_replicationmapfamilyid uuid, p_classificationid uuid, p_maptemplateid uuid, p_webtemplate integer, p_initialreplicationperformed boolean, p_enabled boolean, p_inheritancereplicationmapid uuid, p_inheritparentsettings boolean, p_fullreplication boolean, p_type integer, p_listremapid uuid, p_columnmatching boolean, p_replicatealllists boolean, p_originalmapserverid uuid, p_originalmapservername text, p_originalmaplocation text, p_author text, p_editor text, p_created timestamp, p_modified timestamp, p_eventsettings text)
RETURNS SETOF ReplicationObjects AS $$
INSERT INTO ReplicationObjects ("replicationobjectid", "virtualserverid", "siteid", "webid", "anchorrepositoryid", "localfamilyid", "replicationmapfamilyid", "classificationid", "maptemplateid", "webtemplate", "initialreplicationperformed", "enabled", "inheritancereplicationmapid", "inheritparentsettings", "fullreplication", "type", "listremapid", "columnmatching", "replicatealllists", "originalmapserverid", "originalmapservername", "originalmaplocation", "author", "editor", "created", "modified", "eventsettings")
VALUES (p_replicationobjectid, p_virtualserverid, p_siteid, p_webid, p_anchorrepositoryid, p_localfamilyid, p_replicationmapfamilyid, p_classificationid, p_maptemplateid, p_webtemplate, p_initialreplicationperformed, p_enabled, p_inheritancereplicationmapid, p_inheritparentsettings, p_fullreplication, p_type, p_listremapid, p_columnmatching, p_replicatealllists, p_originalmapserverid, p_originalmapservername, p_originalmaplocation, p_author, p_editor, p_created, p_modified, p_eventsettings)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationObjectEvents(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid, p_eventgroupid uuid, p_event integer, p_eventtype integer)
RETURNS SETOF ReplicationObjectEvents AS $$
INSERT INTO ReplicationObjectEvents ("virtualserverid", "localfamilyid", "replicationobjectid", "eventgroupid", "event", "eventtype")
VALUES (p_virtualserverid, p_localfamilyid, p_replicationobjectid, p_eventgroupid, p_event, p_eventtype)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationObjectList(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid, p_listid uuid, p_title text, p_replicate boolean, p_replicatedoctemplate boolean, p_relinkforms boolean)
RETURNS SETOF ReplicationObjectLists AS $$
INSERT INTO ReplicationObjectLists ("virtualserverid", "localfamilyid", "replicationobjectid", "listid", "title", "replicate", "replicatedoctemplate", "relinkforms")
VALUES (p_virtualserverid, p_localfamilyid, p_replicationobjectid, p_listid, p_title, p_replicate, p_replicatedoctemplate, p_relinkforms)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationObjectServer(p_replicationobjectserverid uuid, p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid, p_serverid integer, p_name text, p_enabled boolean, p_siteid uuid, p_webid uuid, p_url text, p_webtitle text, p_absolutebinding boolean, p_status integer)
RETURNS SETOF ReplicationObjectServers AS $$
INSERT INTO ReplicationObjectServers ("replicationobjectserverid", "virtualserverid", "localfamilyid", "replicationobjectid", "serverid", "name", "enabled", "siteid", "webid", "url", "webtitle", "absolutebinding", "status")
VALUES (p_replicationobjectserverid, p_virtualserverid, p_localfamilyid, p_replicationobjectid, p_serverid, p_name, p_enabled, p_siteid, p_webid, p_url, p_webtitle, p_absolutebinding, p_status)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationPackage(p_packageid uuid, p_localfamilyid uuid, p_familyid uuid, p_replicationobjectid uuid, p_virtualserverid uuid, p_sourceserverid integer, p_siteid uuid, p_webid uuid, p_repositoryid text, p_specificserver text, p_specificserverset boolean, p_targetid uuid, p_conflictcount integer, p_originalvirtualserverid uuid, p_sequencekey text, p_sequencenumber bigint, p_prevpackageid uuid, p_prevsequencenumber bigint, p_destinationurl text, p_queuesetname text, p_bitbucketdata boolean, p_forceadded boolean, p_state integer, p_status integer, p_statedate timestamp, p_datastate integer, p_classificationid uuid, p_adaptive boolean, p_neededdatastate smallint, p_statusmessage text, p_createddate timestamp, p_queueitemcount integer, p_maptype integer, p_eventslocation text, p_mapname text, p_groupname text, p_direction integer, p_eventcount integer)
RETURNS SETOF ReplicationPackages AS $$
INSERT INTO ReplicationPackages ("packageid", "localfamilyid", "familyid", "replicationobjectid", "virtualserverid", "sourceserverid", "siteid", "webid", "repositoryid", "specificserver", "specificserverset", "targetid", "conflictcount", "originalvirtualserverid", "sequencekey", "sequencenumber", "prevpackageid", "prevsequencenumber", "destinationurl", "queuesetname", "bitbucketdata", "forceadded", "state", "status", "statedate", "datastate", "classificationid", "adaptive", "neededdatastate", "statusmessage", "createddate", "queueitemcount", "maptype", "eventslocation", "mapname", "groupname", "direction", "eventcount", "needsattention", "needsattentiondate")
VALUES (p_packageid, p_localfamilyid, p_familyid, p_replicationobjectid, p_virtualserverid, p_sourceserverid, p_siteid, p_webid, p_repositoryid, p_specificserver, p_specificserverset, p_targetid, p_conflictcount, p_originalvirtualserverid, p_sequencekey, p_sequencenumber, p_prevpackageid, p_prevsequencenumber, p_destinationurl, p_queuesetname, p_bitbucketdata, p_forceadded, p_state, p_status, p_statedate, p_datastate, p_classificationid, p_adaptive, p_neededdatastate, p_statusmessage, p_createddate, p_queueitemcount, p_maptype, p_eventslocation, p_mapname, p_groupname, p_direction, p_eventcount, true, getutcdate())
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationPackageEvent(p_eventid uuid, p_virtualserverid uuid, p_packageid uuid, p_event integer, p_subevent integer, p_description text, p_sequencenumber bigint, p_status integer, p_statusmessage text, p_statusdate timestamp, p_errordetails text, p_origineventid uuid, p_origineventcapturetime timestamp, p_originwebapplication text, p_retrycount integer, p_retrystartdate timestamp)
RETURNS SETOF ReplicationPackageEvents AS $$
INSERT INTO ReplicationPackageEvents ("eventid", "virtualserverid", "packageid", "event", "subevent", "description", "sequencenumber", "status", "statusmessage", "statusdate", "errordetails", "origineventid", "origineventcapturetime", "originwebapplication", "retrycount", "retrystartdate")
VALUES (p_eventid, p_virtualserverid, p_packageid, p_event, p_subevent, p_description, p_sequencenumber, p_status, p_statusmessage, p_statusdate, p_errordetails, p_origineventid, p_origineventcapturetime, p_originwebapplication, p_retrycount, p_retrystartdate)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicationQueueItem(p_id uuid, p_packageid uuid, p_replicationmapid uuid, p_replicationmapfamilyid uuid, p_virtualserverid uuid, p_serverid integer, p_siteid uuid, p_webid uuid, p_name text, p_replicationdirection integer, p_priority integer, p_accepteddate timestamp, p_serializationdate timestamp, p_containsconflict boolean, p_retrycount smallint, p_status integer, p_statusmessage text, p_downloadstarteddate timestamp, p_downloadcompletiondate timestamp, p_applyingdate timestamp, p_applieddate timestamp, p_bitsjobid uuid, p_state integer, p_createddate timestamp, p_packagelocation text, p_ignoreerrorevents boolean, p_totalpackagesize bigint, p_filecrc bigint, p_filename text, p_eventcount integer, p_queuesetname text, p_packagesequencekey text, p_packagesequencenumber bigint, p_enginename text)
RETURNS SETOF ReplicationQueueItems AS $$
INSERT INTO ReplicationQueueItems ("id", "packageid", "replicationmapid", "replicationmapfamilyid", "virtualserverid", "serverid", "siteid", "webid", "name", "replicationdirection", "logicaldirection", "priority", "accepteddate", "serializationdate", "containsconflict", "retrycount", "status", "statusmessage", "downloadstarteddate", "downloadcompletiondate", "applyingdate", "applieddate", "bitsjobid", "state", "createddate", "packagelocation", "ignoreerrorevents", "totalpackagesize", "filecrc", "filename", "eventcount", "queuesetname", "packagesequencekey", "packagesequencenumber", "enginename")
VALUES (p_id, p_packageid, p_replicationmapid, p_replicationmapfamilyid, p_virtualserverid, p_serverid, p_siteid, p_webid, p_name, p_replicationdirection, p_replicationdirection, p_priority, p_accepteddate, p_serializationdate, p_containsconflict, p_retrycount, p_status, p_statusmessage, p_downloadstarteddate, p_downloadcompletiondate, p_applyingdate, p_applieddate, p_bitsjobid, p_state, p_createddate, p_packagelocation, p_ignoreerrorevents, p_totalpackagesize, p_filecrc, p_filename, p_eventcount, p_queuesetname, p_packagesequencekey, p_packagesequencenumber, p_enginename)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicatorDataStore(p_replicatordatastoreid uuid, p_objectassemblyname text, p_objectclassname text, p_replicatordata bytea)
RETURNS void AS $$
INSERT INTO ReplicatorDataStore (replicatordatastoreid, objectassemblyname, objectclassname, replicatordata)
VALUES (p_replicatordatastoreid, p_objectassemblyname, p_objectclassname, p_replicatordata)
ON CONFLICT (replicatordatastoreid) DO UPDATE SET objectassemblyname = EXCLUDED.objectassemblyname, objectclassname = EXCLUDED.objectclassname, replicatordata = EXCLUDED.replicatordata;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertReplicatorEvent(p_eventid integer, p_eventgroupid uuid, p_eventtitle text, p_eventdescription text, p_assemblyname text, p_sharepointeventclass text, p_eventcontrollerclass text, p_visible boolean, p_enabled boolean, p_queueable boolean, p_captureable boolean, p_requirehooks boolean, p_packageformats integer, p_addtomaps boolean, p_minrepversion text, p_replicatorversionmatch smallint, p_sharepointversion text, p_lowerversionlimit text, p_upperversionlimit text)
RETURNS SETOF ReplicatorEvents AS $$
INSERT INTO ReplicatorEvents ("eventid", "eventgroupid", "eventtitle", "eventdescription", "assemblyname", "sharepointeventclass", "eventcontrollerclass", "visible", "enabled", "queueable", "captureable", "requirehooks", "packageformats", "addtomaps", "minrepversion", "replicatorversionmatch", "sharepointversion", "lowerversionlimit", "upperversionlimit")
VALUES (p_eventid, p_eventgroupid, p_eventtitle, p_eventdescription, p_assemblyname, p_sharepointeventclass, p_eventcontrollerclass, p_visible, p_enabled, p_queueable, p_captureable, p_requirehooks, p_packageformats, p_addtomaps, p_minrepversion, p_replicatorversionmatch, p_sharepointversion, p_lowerversionlimit, p_upperversionlimit)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertRule(p_virtualserverid uuid, p_ruleid uuid, p_localfamilyid uuid, p_ownerid uuid, p_serverfilter smallint, p_selectedservers text, p_name text, p_description text, p_itemtype integer, p_processlocation smallint, p_enabled boolean, p_conditionstate bytea, p_actionstate bytea, p_checkpreviousversion boolean, p_action smallint, p_scope integer, p_mode integer, p_ruleorder integer)
RETURNS SETOF Rules AS $$
INSERT INTO Rules ("virtualserverid", "ruleid", "localfamilyid", "ownerid", "serverfilter", "selectedservers", "name", "description", "itemtype", "processlocation", "enabled", "conditionstate", "actionstate", "checkpreviousversion", "action", "scope", "mode", "ruleorder")
VALUES (p_virtualserverid, p_ruleid, p_localfamilyid, p_ownerid, p_serverfilter, p_selectedservers, p_name, p_description, p_itemtype, p_processlocation, p_enabled, p_conditionstate, p_actionstate, p_checkpreviousversion, p_action, p_scope, p_mode, p_ruleorder)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertRuleProvider(p_virtualserverid uuid, p_providerid uuid, p_providertype integer, p_uiorder integer, p_name text, p_assemblyname text, p_classname text, p_processlocation smallint, p_scope integer, p_mode integer, p_usercontrolname text)
RETURNS SETOF RuleProviders AS $$
INSERT INTO RuleProviders ("virtualserverid", "providerid", "providertype", "uiorder", "name", "assemblyname", "classname", "processlocation", "scope", "mode", "usercontrolname")
VALUES (p_virtualserverid, p_providerid, p_providertype, p_uiorder, p_name, p_assemblyname, p_classname, p_processlocation, p_scope, p_mode, p_usercontrolname)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertServer(p_virtualserverid uuid, p_serverid integer, p_remotevirtualserverid uuid, p_name text, p_address text, p_protocol text, p_port integer, p_maxretrycount smallint, p_maxretrycountbeforepause smallint, p_pauseduration smallint, p_domain text, p_username text, p_password text, p_enableoutbound boolean, p_enableinbound boolean, p_captureevents boolean, p_conflictprocessing smallint, p_emailoriginaluser boolean, p_emailupdateuser boolean, p_emailsiteadmins boolean, p_emailspecificusers boolean, p_emailspecificusersemailaddresses text, p_status smallint, p_replicationmode integer, p_version text, p_transportpriority integer, p_kerberos boolean, p_ignoreremoteservervalidation boolean, p_compressionscheme smallint, p_rdcversion integer, p_rdcsizethreshold real, p_transport smallint, p_replicatorversion text, p_verbosity smallint, p_priority integer, p_expectedspeed integer, p_actualspeed integer, p_secondaryurl text, p_secondaryusername text, p_secondarypassword text, p_packagepassword text, p_passphrase text, p_enablepauseconnection boolean, p_typename text, p_assemblyname text, p_configuration text)
RETURNS SETOF Servers AS $$
-- A new connection comes with ServerID -1: it gets the next number of its publish server (0 is the
-- adaptive package processor).
INSERT INTO Servers ("virtualserverid", "serverid", "remotevirtualserverid", "name", "address", "protocol", "port", "maxretrycount", "maxretrycountbeforepause", "pauseduration", "domain", "username", "password", "enableoutbound", "enableinbound", "captureevents", "conflictprocessing", "emailoriginaluser", "emailupdateuser", "emailsiteadmins", "emailspecificusers", "emailspecificusersemailaddresses", "status", "replicationmode", "version", "transportpriority", "kerberos", "ignoreremoteservervalidation", "compressionscheme", "rdcversion", "rdcsizethreshold", "transport", "replicatorversion", "verbosity", "priority", "expectedspeed", "actualspeed", "secondaryurl", "secondaryusername", "secondarypassword", "packagepassword", "passphrase", "enablepauseconnection", "typename", "assemblyname", "configuration")
VALUES (p_virtualserverid, CASE WHEN p_serverid < 0 THEN (SELECT COALESCE(max("serverid"), 0) + 1 FROM Servers WHERE "virtualserverid" = p_virtualserverid) ELSE p_serverid END, p_remotevirtualserverid, p_name, p_address, p_protocol, p_port, p_maxretrycount, p_maxretrycountbeforepause, p_pauseduration, p_domain, p_username, p_password, p_enableoutbound, p_enableinbound, p_captureevents, p_conflictprocessing, p_emailoriginaluser, p_emailupdateuser, p_emailsiteadmins, p_emailspecificusers, p_emailspecificusersemailaddresses, p_status, p_replicationmode, p_version, p_transportpriority, p_kerberos, p_ignoreremoteservervalidation, p_compressionscheme, p_rdcversion, p_rdcsizethreshold, p_transport, p_replicatorversion, p_verbosity, p_priority, p_expectedspeed, p_actualspeed, p_secondaryurl, p_secondaryusername, p_secondarypassword, p_packagepassword, p_passphrase, p_enablepauseconnection, p_typename, p_assemblyname, p_configuration)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertServerBinding(p_virtualserverid uuid, p_serverid integer, p_boundserverid integer)
RETURNS void AS $$
INSERT INTO ServerBindings ("virtualserverid", "serverid", "boundserverid") VALUES (p_virtualserverid, p_serverid, p_boundserverid) ON CONFLICT DO NOTHING;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertSharePointEventRule(p_eventid uuid, p_sequencenumber bigint, p_ruleid uuid, p_rulename text, p_rulestatusmessage text, p_ruleactionproviderid uuid, p_ruleactionname text)
RETURNS SETOF SharePointEventRules AS $$
INSERT INTO SharePointEventRules ("eventid", "sequencenumber", "ruleid", "rulename", "rulestatusmessage", "ruleactionproviderid", "ruleactionname")
VALUES (p_eventid, p_sequencenumber, p_ruleid, p_rulename, p_rulestatusmessage, p_ruleactionproviderid, p_ruleactionname)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertSupportedWSSVersion(p_version text, p_friendlyname text, p_product text, p_wssversionnumber integer, p_minreplicatorversion text, p_supported boolean, p_contentdbextendscript text, p_contentdbunextendscript text, p_contentdbextendtouchupscript text, p_contentdbunextendtouchupscript text, p_contentdbportalextendscript text, p_contentdbportalunextendscript text, p_configdbextendscript text, p_configdbunextendscript text, p_socialdbextendscript text, p_socialdbunextendscript text)
RETURNS void AS $$
INSERT INTO SupportedWSSVersions ("version", "friendlyname", "product", "wssversionnumber", "minreplicatorversion", "supported", "contentdbextendscript", "contentdbunextendscript", "contentdbextendtouchupscript", "contentdbunextendtouchupscript", "contentdbportalextendscript", "contentdbportalunextendscript", "configdbextendscript", "configdbunextendscript", "socialdbextendscript", "socialdbunextendscript") VALUES (p_version, p_friendlyname, p_product, p_wssversionnumber, p_minreplicatorversion, p_supported, p_contentdbextendscript, p_contentdbunextendscript, p_contentdbextendtouchupscript, p_contentdbunextendtouchupscript, p_contentdbportalextendscript, p_contentdbportalunextendscript, p_configdbextendscript, p_configdbunextendscript, p_socialdbextendscript, p_socialdbunextendscript);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertTransport(p_transportid uuid, p_serverid integer, p_virtualserverid uuid, p_remotevirtualserverid uuid, p_transportmode integer, p_notificationtype integer, p_configurationtype integer, p_priority integer, p_expectedspeed integer, p_actualspeed integer, p_enableloginterpreting boolean, p_logimportpath text, p_loginterpreterassemblyqualifiedname text, p_protocolconfiguration text)
RETURNS SETOF Transports AS $$
INSERT INTO Transports ("transportid", "serverid", "virtualserverid", "remotevirtualserverid", "transportmode", "notificationtype", "configurationtype", "priority", "expectedspeed", "actualspeed", "enableloginterpreting", "logimportpath", "loginterpreterassemblyqualifiedname", "protocolconfiguration")
VALUES (p_transportid, p_serverid, p_virtualserverid, p_remotevirtualserverid, p_transportmode, p_notificationtype, p_configurationtype, p_priority, p_expectedspeed, p_actualspeed, p_enableloginterpreting, p_logimportpath, p_loginterpreterassemblyqualifiedname, p_protocolconfiguration)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertTransportJob(p_id uuid, p_enginename text, p_queueitemid uuid, p_transportmode integer, p_transportid uuid DEFAULT NULL, p_displayname text DEFAULT NULL, p_owner text DEFAULT NULL, p_description text DEFAULT NULL, p_state integer DEFAULT NULL, p_jobtype integer DEFAULT NULL, p_priority text DEFAULT NULL, p_bytestotal bigint DEFAULT NULL, p_bytestransferred bigint DEFAULT NULL, p_creationtime timestamp DEFAULT NULL, p_modificationtime timestamp DEFAULT NULL, p_transfercompletiontime timestamp DEFAULT NULL, p_filestransferred integer DEFAULT NULL, p_filestotal integer DEFAULT NULL, p_errorcount integer DEFAULT NULL, p_errormessage text DEFAULT NULL, p_rawstate text DEFAULT NULL, p_action smallint DEFAULT NULL)
RETURNS SETOF TransportJobs AS $$
INSERT INTO TransportJobs ("id", "enginename", "queueitemid", "transportmode", "transportid", "displayname", "owner", "description", "state", "jobtype", "priority", "bytestotal", "bytestransferred", "creationtime", "modificationtime", "transfercompletiontime", "filestransferred", "filestotal", "errorcount", "errormessage", "rawstate", "action")
VALUES (p_id, p_enginename, p_queueitemid, p_transportmode, p_transportid, p_displayname, p_owner, p_description, p_state, p_jobtype, p_priority, p_bytestotal, p_bytestransferred, p_creationtime, p_modificationtime, p_transfercompletiontime, p_filestransferred, p_filestotal, p_errorcount, p_errormessage, p_rawstate, p_action)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION insertUserMapping(p_virtualserverid uuid, p_olduser text, p_newuser text)
RETURNS SETOF UserMappings AS $$
INSERT INTO UserMappings ("virtualserverid", "olduser", "newuser")
VALUES (p_virtualserverid, p_olduser, p_newuser)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION markConnectionsUpdatedCompleted(p_packageid uuid, p_virtualserverid uuid, p_existingconnectionsupdateddate timestamp, p_existingconnectionsupdated boolean)
RETURNS void AS $$
UPDATE ReplicationPackages SET "connectionsupdated" = false WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid AND ("connectionsupdateddate" IS NULL OR "connectionsupdateddate" <= p_existingconnectionsupdateddate);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION markPackageAttentionCompleted(p_packageid uuid, p_virtualserverid uuid, p_existingneedsattentiondate timestamp)
RETURNS void AS $$
UPDATE ReplicationPackages SET "needsattention" = false WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid AND ("needsattentiondate" IS NULL OR "needsattentiondate" <= p_existingneedsattentiondate);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION markPackageAttentionNeeded(p_packageid uuid, p_virtualserverid uuid, p_packageneedsattention boolean, p_connectionsupdated boolean)
RETURNS void AS $$
UPDATE ReplicationPackages SET "needsattention" = p_packageneedsattention, "needsattentiondate" = getutcdate(), "connectionsupdated" = COALESCE(p_connectionsupdated, "connectionsupdated"), "connectionsupdateddate" = getutcdate() WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION markPackageConnectionConfirmationCompleted(p_packageid uuid, p_virtualserverid uuid, p_serverid integer)
RETURNS void AS $$
UPDATE PackageConnections SET "connectionconfirmationneeded" = false, "lastconnectionconfirmationattempt" = getutcdate(), "modified" = getutcdate()
WHERE "webapplicationid" = p_virtualserverid AND "packageid" = p_packageid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION markPackageConnectionConfirmationNeeded(p_packageid uuid, p_virtualserverid uuid, p_serverid integer, p_maxfrequency integer)
RETURNS void AS $$
UPDATE PackageConnections SET "connectionconfirmationneeded" = true, "modified" = getutcdate()
WHERE "webapplicationid" = p_virtualserverid AND "packageid" = p_packageid AND "serverid" = p_serverid
  AND ("lastconnectionconfirmationattempt" IS NULL OR "lastconnectionconfirmationattempt" + p_maxfrequency * interval '1 second' <= getutcdate());
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION markPackageUnProcessed(p_packageid uuid, p_virtualserverid uuid, p_statusdate timestamp)
RETURNS void AS $$
UPDATE ReplicationPackages SET "state" = 0, "statedate" = p_statusdate WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION pauseServer(p_virtualserverid uuid, p_serverid integer, p_pauseduration integer)
RETURNS void AS $$
UPDATE Servers SET "pauseretriesuntiltime" = getutcdate() + p_pauseduration * interval '1 minute' WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION pingReplicationEngine(p_enginename text)
RETURNS void AS $$
UPDATE ReplicationEngines SET "lastpingtime" = getutcdate() WHERE "enginename" = p_enginename;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION PP_deleteSupportedWebPart(p_webparttype text, p_platformversion text)
RETURNS void AS $$
DELETE FROM SupportedWebParts WHERE "webparttype" = p_webparttype AND "platformversion" = p_platformversion;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION PP_getAllSupportedWebParts()
RETURNS SETOF SupportedWebParts AS $$
SELECT * FROM SupportedWebParts;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION PP_insertSupportedWebPart(p_webparttype text, p_platformversion text, p_webparttitle text, p_author text, p_assemblyname text, p_persistwebpartpropertiesclass text, p_applywebpartpropertiesclass text, p_supported boolean)
RETURNS SETOF SupportedWebParts AS $$
INSERT INTO SupportedWebParts ("webparttype", "platformversion", "webparttitle", "author", "assemblyname", "persistwebpartpropertiesclass", "applywebpartpropertiesclass", "supported")
VALUES (p_webparttype, p_platformversion, p_webparttitle, p_author, p_assemblyname, p_persistwebpartpropertiesclass, p_applywebpartpropertiesclass, p_supported)
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION PP_updateSupportedWebPart(p_webparttype text, p_platformversion text, p_webparttitle text, p_author text, p_assemblyname text, p_persistwebpartpropertiesclass text, p_applywebpartpropertiesclass text, p_supported boolean)
RETURNS SETOF SupportedWebParts AS $$
UPDATE SupportedWebParts SET "webparttitle" = p_webparttitle, "author" = p_author, "assemblyname" = p_assemblyname, "persistwebpartpropertiesclass" = p_persistwebpartpropertiesclass, "applywebpartpropertiesclass" = p_applywebpartpropertiesclass, "supported" = p_supported
WHERE "webparttype" = p_webparttype AND "platformversion" = p_platformversion
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION purgeReplicatedEvents(p_webapplicationid uuid, p_purgedate timestamp)
RETURNS void AS $$
DELETE FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid AND "statusdate" < p_purgedate;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION purgeReplicatedEventsLogs(p_webapplicationid uuid, p_logs integer)
RETURNS void AS $$
DELETE FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid AND "sequencenumber" NOT IN
    (SELECT "sequencenumber" FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid ORDER BY "statusdate" DESC LIMIT p_logs);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION purgeReplicatedEventsLogsSpecificNumber(p_webapplicationid uuid, p_logs integer)
RETURNS void AS $$
DELETE FROM ReplicatedEvents WHERE "sequencenumber" IN
    (SELECT "sequencenumber" FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid ORDER BY "statusdate" LIMIT p_logs);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION putEntity(p_entityid text, p_entity text, p_classid text, p_parentid text, p_author text, p_editor text, p_created timestamp, p_modified timestamp)
RETURNS void AS $$
INSERT INTO Entities (entityid, entity, classid, parentid, author, editor, created, modified)
VALUES (p_entityid, p_entity, p_classid, COALESCE(p_parentid, ''), p_author, p_editor, p_created, p_modified)
ON CONFLICT (entityid, parentid) DO UPDATE SET entity = EXCLUDED.entity, classid = EXCLUDED.classid, editor = EXCLUDED.editor, modified = EXCLUDED.modified;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION refreshPackageState(p_packageid uuid, p_virtualserverid uuid, OUT p_processingqueueitemid uuid, OUT p_processingstarttime timestamp, OUT p_state integer)
RETURNS record AS $$
SELECT "processingqueueitemid", "processingstarttime", "state" FROM ReplicationPackages WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION registerReplicationEngine(p_enginename text, p_pingtolerance double precision, p_repversion text, p_enginestate integer)
RETURNS void AS $$
INSERT INTO ReplicationEngines ("enginename", "pingtolerance", "repversion", "enginestate", "lastpingtime", "started", "utilityengine", "starttime")
VALUES (p_enginename, p_pingtolerance::integer, p_repversion, p_enginestate, getutcdate(), false, false, getutcdate())
ON CONFLICT ("enginename") DO UPDATE SET "pingtolerance" = EXCLUDED."pingtolerance", "repversion" = EXCLUDED."repversion",
    "enginestate" = EXCLUDED."enginestate", "lastpingtime" = EXCLUDED."lastpingtime";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION removeAllItemLocks(p_virtualserverid uuid, p_onlysetlockvaliduntil boolean)
RETURNS void AS $$
UPDATE ItemLocks SET lockvaliduntil = getutcdate() WHERE virtualserverid = p_virtualserverid AND p_onlysetlockvaliduntil;
DELETE FROM ItemLocks WHERE virtualserverid = p_virtualserverid AND NOT p_onlysetlockvaliduntil;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION removeDBMaintenanceLock(p_virtualserverid uuid, p_enginename text)
RETURNS void AS $$
DELETE FROM DBMaintenanceLocks WHERE virtualserverid = p_virtualserverid AND (p_enginename IS NULL OR enginename = p_enginename);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION removeItemLock(p_eventownerid uuid, p_onlysetlockvaliduntil boolean)
RETURNS void AS $$
UPDATE ItemLocks SET lockvaliduntil = getutcdate() WHERE eventownerid = p_eventownerid AND p_onlysetlockvaliduntil;
DELETE FROM ItemLocks WHERE eventownerid = p_eventownerid AND NOT p_onlysetlockvaliduntil;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION removeItemLockForSiteId(p_siteid uuid, p_onlysetlockvaliduntil boolean)
RETURNS void AS $$
UPDATE ItemLocks SET lockvaliduntil = getutcdate() WHERE siteid = p_siteid AND p_onlysetlockvaliduntil;
DELETE FROM ItemLocks WHERE siteid = p_siteid AND NOT p_onlysetlockvaliduntil;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION removeStaleItemLocks(p_virtualserverid uuid)
RETURNS void AS $$
DELETE FROM ItemLocks WHERE virtualserverid = p_virtualserverid
  AND (addeddate < getutcdate() - interval '1 day' OR lockvaliduntil < getutcdate());
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION restartReplicationPackages(p_virtualserverid uuid)
RETURNS void AS $$
UPDATE ReplicationPackages SET "processingqueueitemid" = NULL, "processingreplicationengine" = NULL WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveFilteredPagedReplicatedEvents(p_webapplicationid uuid, p_pageindex integer, p_rowlimit integer, p_description text)
RETURNS SETOF ReplicatedEvents AS $$
SELECT * FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid
  AND (p_description IS NULL OR p_description = '' OR "description" LIKE '%' || p_description || '%')
ORDER BY "statusdate" DESC LIMIT p_rowlimit OFFSET GREATEST(p_pageindex, 0) * p_rowlimit;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveReplicatedEventsForAWebApp(p_webapplicationid uuid, p_startdate timestamp, p_enddate timestamp, p_description text)
RETURNS SETOF ReplicatedEvents AS $$
SELECT * FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid AND "statusdate" BETWEEN p_startdate AND p_enddate
  AND (p_description IS NULL OR p_description = '' OR "description" LIKE '%' || p_description || '%') ORDER BY "statusdate" DESC;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveReplicatedEventsForAWebAppDefinedWindow(p_webapplicationid uuid, p_sequencenumber bigint, p_maxrows integer)
RETURNS SETOF ReplicatedEvents AS $$
SELECT * FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid AND "sequencenumber" > p_sequencenumber ORDER BY "sequencenumber" LIMIT p_maxrows;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveReplicatedEventsSpecificNumber(p_webapplicationid uuid, p_numberofrows integer)
RETURNS SETOF ReplicatedEvents AS $$
SELECT * FROM ReplicatedEvents WHERE "webapplicationid" = p_webapplicationid ORDER BY "statusdate" DESC LIMIT p_numberofrows;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveReplicationEngineStatus()
RETURNS SETOF ReplicationEngines AS $$
SELECT * FROM ReplicationEngines ORDER BY "enginename";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveSingleQueueItem(p_virtualserverid uuid, p_id uuid, p_direction integer)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems WHERE "virtualserverid" = p_virtualserverid AND "id" = p_id AND (p_direction = 2 OR "replicationdirection" = p_direction);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveSingleQueueItemByBITSJobID(p_virtualserverid uuid, p_bitsjobid uuid)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems
WHERE "virtualserverid" = p_virtualserverid AND "bitsjobid" = p_bitsjobid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveSingleQueueItemByPackageID(p_virtualserverid uuid, p_serverid integer, p_packageid uuid)
RETURNS SETOF ReplicationQueueItems AS $$
SELECT * FROM ReplicationQueueItems
WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid AND "packageid" = p_packageid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveSingleSharePointEvent(p_eventid uuid)
RETURNS SETOF SharePointEvents AS $$
SELECT * FROM SharePointEvents WHERE "eventid" = p_eventid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION retrieveWorkList(p_enginename text, p_maxjobcount integer, p_pingtolerance double precision, p_minreplicationinterval double precision)
RETURNS SETOF WorkItems AS $$
-- Makes an Outbound work item for each enabled connection of each enabled publish server, and an Inbound
-- one for each package sequence key and map family of a connection's (or the adaptive server's, 0) inbound queue items that wait to
-- be applied (Waiting or later, Active; InboundReadyToApplyQueue takes them by key), that has none and
-- did not run in the last MinReplicationInterval ms, frees the items of
-- engines that stopped pinging (PingTolerance ms), hands this engine free items until it holds
-- MaxJobCount waiting, and returns the items it holds that are not running (an accepted item counts
-- as running while it was pinged within PingTolerance ms).
DECLARE held integer;
BEGIN
    UPDATE ReplicationEngines SET "lastpingtime" = getutcdate() WHERE "enginename" = p_enginename;

    INSERT INTO WorkItems ("id", "workitemtype", "webappid", "serverid", "priority", "state", "created", "scope", "packagesequencekey", "replicationmapfamilyid")
    SELECT gen_random_uuid(), d.kind, s."virtualserverid", s."serverid", 0, 0, getutcdate(), s."name", d.sequencekey, d.familyid
    FROM Servers s JOIN PublishServers ps ON ps."virtualserverid" = s."virtualserverid"
    CROSS JOIN LATERAL (SELECT 'Outbound', NULL::text, NULL::uuid WHERE s."serverid" > 0 AND COALESCE(s."enableoutbound", true)
        UNION SELECT 'Inbound', q."packagesequencekey", q."replicationmapfamilyid" FROM ReplicationQueueItems q
        WHERE COALESCE(s."enableinbound", true) AND q."virtualserverid" = s."virtualserverid" AND q."serverid" = s."serverid"
          AND q."replicationdirection" = 1 AND q."state" >= 5 AND q."status" = 0) AS d(kind, sequencekey, familyid)
    WHERE COALESCE(ps."enabled", true)
      AND NOT EXISTS (SELECT 1 FROM WorkItems w WHERE w."webappid" = s."virtualserverid" AND w."serverid" = s."serverid" AND w."workitemtype" = d.kind
                      AND w."packagesequencekey" IS NOT DISTINCT FROM d.sequencekey AND w."replicationmapfamilyid" IS NOT DISTINCT FROM d.familyid)
      AND NOT EXISTS (SELECT 1 FROM WorkItemRuns r WHERE r.webappid = s."virtualserverid" AND r.serverid = s."serverid" AND r.workitemtype = d.kind
                      AND r.completed + p_minreplicationinterval * interval '1 millisecond' > getutcdate());

    UPDATE WorkItems w SET "enginename" = NULL, "acceptedtime" = NULL, "state" = 0
    WHERE w."enginename" IS NOT NULL AND NOT EXISTS (SELECT 1 FROM ReplicationEngines e WHERE e."enginename" = w."enginename"
        AND e."lastpingtime" + GREATEST(e."pingtolerance", p_pingtolerance) * interval '1 millisecond' >= getutcdate());

    SELECT count(*) INTO held FROM WorkItems WHERE "enginename" = p_enginename
      AND ("state" IS DISTINCT FROM 1 OR "updatedtime" + p_pingtolerance * interval '1 millisecond' < getutcdate());
    IF p_maxjobcount > held THEN
        UPDATE WorkItems SET "enginename" = p_enginename, "state" = 0, "acceptedtime" = NULL
        WHERE "id" IN (SELECT "id" FROM WorkItems WHERE "enginename" IS NULL
                       ORDER BY "priority" DESC, "created" LIMIT p_maxjobcount - held FOR UPDATE SKIP LOCKED);
    END IF;

    RETURN QUERY SELECT * FROM WorkItems WHERE "enginename" = p_enginename
      AND ("state" IS DISTINCT FROM 1 OR "updatedtime" + p_pingtolerance * interval '1 millisecond' < getutcdate())
    ORDER BY "priority" DESC, "created";
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION setEnableKPIPushToMonitor(p_enablekpipushtomonitor boolean)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "enablekpipushtomonitor" = CASE WHEN p_enablekpipushtomonitor THEN 1 ELSE 0 END;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setEnableMinimalHooksMode(p_enableminimalhooksmode boolean)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "enableminimalhooksmode" = CASE WHEN p_enableminimalhooksmode THEN 1 ELSE 0 END;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setKPISetAlertChannels(p_kpisetid uuid, p_kpisetalertchannels bytea)
RETURNS void AS $$
UPDATE KPISets SET "kpisetalertchannels" = p_kpisetalertchannels WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setKPISetAlertTriggers(p_kpisetid uuid, p_kpisetalerttriggers bytea)
RETURNS void AS $$
UPDATE KPISets SET "kpisetalerttriggers" = p_kpisetalerttriggers WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setKPISetResultant(p_kpisetid uuid, p_kpisetresultant bytea, p_kpisetresultantversion text)
RETURNS void AS $$
UPDATE KPISets SET "kpisetresultant" = p_kpisetresultant, "kpisetresultantversion" = p_kpisetresultantversion WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setKPISetState(p_kpisetid uuid, p_kpisetstate bytea)
RETURNS void AS $$
UPDATE KPISets SET "kpisetstate" = p_kpisetstate WHERE "kpisetid" = p_kpisetid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setLastAttemptKPIPushToMonitor(p_lastattemptkpipushtomonitor timestamp)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "lastattemptkpipushtomonitor" = p_lastattemptkpipushtomonitor;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setLastSuccessKPIPushToMonitor(p_lastsuccesskpipushtomonitor timestamp)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "lastsuccesskpipushtomonitor" = p_lastsuccesskpipushtomonitor;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setLicense(p_license bytea, p_licenserefreshdate timestamp)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "license" = p_license, "licenserefreshdate" = p_licenserefreshdate;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setLocalAdminUser(p_localadminusername text, p_localadminpassword text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "localadminusername" = p_localadminusername, "localadminpassword" = p_localadminpassword;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setReplicationReport(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationmapfamilyid uuid, p_siteid uuid, p_webid uuid, p_listid uuid, p_serverid integer, p_replicationreport bytea)
RETURNS void AS $$
INSERT INTO ReplicationReports ("virtualserverid", "localfamilyid", "replicationmapfamilyid", "siteid", "webid", "listid", "serverid", "replicationreport", "replicationreportdate")
VALUES (p_virtualserverid, p_localfamilyid, p_replicationmapfamilyid, p_siteid, p_webid, p_listid, p_serverid, p_replicationreport, getutcdate())
ON CONFLICT ("virtualserverid", "localfamilyid", "replicationmapfamilyid", "siteid", "webid", "listid", "serverid")
DO UPDATE SET "replicationreport" = EXCLUDED."replicationreport", "replicationreportdate" = EXCLUDED."replicationreportdate";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setReplicatorAdminFarmID(p_adminfarmid uuid)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "adminfarmid" = p_adminfarmid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setReplicatorAdminFarmName(p_adminfarmname text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "adminfarmname" = p_adminfarmname;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setReplicatorAdminFarmReportingEmailAddresses(p_adminfarmreportingemailaddresses text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "adminfarmreportingemailaddresses" = p_adminfarmreportingemailaddresses;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setReplicatorFarmAdminProxyWebAppId(p_farmsettingsproxywebappid uuid)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "farmsettingsproxywebappid" = p_farmsettingsproxywebappid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setReplicatorFarmFriendlyName(p_farmfriendlyname text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "farmfriendlyname" = p_farmfriendlyname;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setReplicatorFarmID(p_farmid uuid)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "farmid" = p_farmid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setTelemetry(p_enabletelemetry boolean)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "enabletelemetry" = CASE WHEN p_enabletelemetry THEN 1 ELSE 0 END;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setTornenorPassword(p_tornenorpassword text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "tornenorpassword" = p_tornenorpassword;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setTornenorUserName(p_tornenorusername text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "tornenorusername" = p_tornenorusername;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION setUNCDefaultPath(p_uncpath text, p_uncusername text, p_uncpassword text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "uncpath" = p_uncpath, "uncusername" = p_uncusername, "uncpassword" = p_uncpassword;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION stampWSSVersion(p_wssversion text)
RETURNS void AS $$
UPDATE ReplicatorConfig SET "wssversion" = p_wssversion;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION startReplicationEngine(p_enginename text, p_pingtolerance double precision, p_maxnumberofengines integer, p_repversion text, p_enginestate integer, p_clearworkitems boolean, OUT p_enginestarted boolean, OUT p_setutilityengine boolean)
RETURNS record AS $$
-- The engine starts when fewer than MaxNumberOfEngines other engines are alive (pinged within their
-- tolerance); the first live engine becomes the utility engine.
DECLARE live integer;
BEGIN
    PERFORM registerReplicationEngine(p_enginename, p_pingtolerance, p_repversion, p_enginestate);
    SELECT count(*) INTO live FROM ReplicationEngines
    WHERE "enginename" <> p_enginename AND COALESCE("started", false)
      AND "lastpingtime" + "pingtolerance" * interval '1 millisecond' >= getutcdate();
    p_enginestarted := p_maxnumberofengines <= 0 OR live < p_maxnumberofengines;
    p_setutilityengine := p_enginestarted AND NOT EXISTS (SELECT 1 FROM ReplicationEngines
        WHERE "enginename" <> p_enginename AND COALESCE("utilityengine", false) AND COALESCE("started", false)
          AND "lastpingtime" + "pingtolerance" * interval '1 millisecond' >= getutcdate());
    UPDATE ReplicationEngines SET "started" = p_enginestarted, "utilityengine" = p_setutilityengine, "starttime" = getutcdate()
    WHERE "enginename" = p_enginename;
    IF p_clearworkitems THEN
        UPDATE WorkItems SET "enginename" = NULL, "acceptedtime" = NULL, "state" = 0 WHERE "enginename" = p_enginename;
    END IF;
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION testReplicationMapFamilyName(p_virtualserverid uuid, p_siteid uuid, p_webid uuid, OUT p_existingname text)
RETURNS text AS $$
SELECT (SELECT "name" FROM ReplicationMapFamilies WHERE "virtualserverid" = p_virtualserverid AND "siteid" = p_siteid AND "webid" = p_webid LIMIT 1);
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION unpauseServer(p_virtualserverid uuid, p_serverid integer)
RETURNS void AS $$
UPDATE Servers SET "pauseretriesuntiltime" = '1753-01-01' WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION unregisterReplicationEngine(p_enginename text)
RETURNS void AS $$
UPDATE WorkItems SET "enginename" = NULL, "acceptedtime" = NULL, "state" = 0 WHERE "enginename" = p_enginename;
DELETE FROM ReplicationEngines WHERE "enginename" = p_enginename;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateClassification(p_internalid uuid, p_id bigint, p_name text, p_queuenumber integer, p_usesecondaryurl boolean, p_defaultclassification boolean)
RETURNS SETOF Classifications AS $$
UPDATE Classifications SET "id" = p_id, "name" = p_name, "queuenumber" = p_queuenumber, "usesecondaryurl" = p_usesecondaryurl, "defaultclassification" = p_defaultclassification
WHERE "internalid" = p_internalid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateEngineState(p_enginename text, p_newstate integer)
RETURNS void AS $$
UPDATE ReplicationEngines SET "enginestate" = p_newstate WHERE "enginename" = p_enginename;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateKPISet(p_kpisetid uuid, p_ownerid text, p_containerid uuid, p_farmid uuid, p_remotefarmid uuid, p_name text, p_enabled boolean, p_evaluationschedule integer, p_lastevaluated timestamp, p_treatfailsaswarnings boolean, p_enginename text, p_kpisetaccess smallint, p_kpisetengineaffinity smallint, p_enableenterprisemonitoringalerts boolean, p_version text)
RETURNS SETOF KPISets AS $$
UPDATE KPISets SET "ownerid" = p_ownerid, "containerid" = p_containerid, "farmid" = p_farmid, "remotefarmid" = p_remotefarmid, "name" = p_name, "enabled" = p_enabled, "evaluationschedule" = p_evaluationschedule, "lastevaluated" = p_lastevaluated, "treatfailsaswarnings" = p_treatfailsaswarnings, "enginename" = p_enginename, "kpisetaccess" = p_kpisetaccess, "kpisetengineaffinity" = p_kpisetengineaffinity, "enableenterprisemonitoringalerts" = p_enableenterprisemonitoringalerts, "version" = p_version
WHERE "kpisetid" = p_kpisetid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateMapFamilyManualReplicationPendingStatus(p_virtualserverid uuid, p_mapfamilyid uuid, p_manualreplicationpendingstatus boolean, p_updateprocesstime boolean, p_updatemanualreplicationpendingdateset boolean)
RETURNS void AS $$
UPDATE ReplicationMapFamilies SET "manualreplicationpending" = p_manualreplicationpendingstatus,
    "lastprocesstime" = CASE WHEN p_updateprocesstime THEN getutcdate() ELSE "lastprocesstime" END,
    "manualreplicationpendingdateset" = CASE WHEN p_updatemanualreplicationpendingdateset THEN getutcdate() ELSE "manualreplicationpendingdateset" END
WHERE "virtualserverid" = p_virtualserverid AND "replicationmapfamilyid" = p_mapfamilyid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updatePackageConnection(p_webapplicationid uuid, p_packageid uuid, p_serverid integer, p_remotestate integer, p_remotestatus integer, p_remotepackagedata smallint, p_remotedate timestamp, p_alertstate integer, p_alertstatus integer, p_alertpackagedata smallint, p_alertdate timestamp, p_connectionstatus integer, p_connectionstatusmessage text, p_connectionupdateattempts integer, p_lastconnectionupdateattempt timestamp, p_lastconnectionconfirmationattempt timestamp, p_datatransferredsize bigint, p_redirected boolean, p_redirectedurl text, p_redirectedsiteid uuid, p_redirectedwebid uuid, p_force boolean)
RETURNS SETOF PackageConnections AS $$
-- The remote and the alert fields are kept where the row holds a later remote or alert date than the caller's
-- (PackageConnection stamps the date whenever it changes them), so a writer that read the row earlier loses no report.
UPDATE PackageConnections SET "remotestate" = CASE WHEN "remotedate" > p_remotedate THEN "remotestate" ELSE p_remotestate END,
    "remotestatus" = CASE WHEN "remotedate" > p_remotedate THEN "remotestatus" ELSE p_remotestatus END,
    "remotepackagedata" = CASE WHEN "remotedate" > p_remotedate THEN "remotepackagedata" ELSE p_remotepackagedata END, "remotedate" = GREATEST("remotedate", p_remotedate),
    "alertstate" = CASE WHEN "alertdate" > p_alertdate THEN "alertstate" ELSE p_alertstate END,
    "alertstatus" = CASE WHEN "alertdate" > p_alertdate THEN "alertstatus" ELSE p_alertstatus END,
    "alertpackagedata" = CASE WHEN "alertdate" > p_alertdate THEN "alertpackagedata" ELSE p_alertpackagedata END, "alertdate" = GREATEST("alertdate", p_alertdate), "connectionstatus" = p_connectionstatus, "connectionstatusmessage" = p_connectionstatusmessage, "connectionupdateattempts" = p_connectionupdateattempts, "lastconnectionupdateattempt" = p_lastconnectionupdateattempt, "lastconnectionconfirmationattempt" = p_lastconnectionconfirmationattempt, "datatransferredsize" = p_datatransferredsize, "redirected" = p_redirected, "redirectedurl" = p_redirectedurl, "redirectedsiteid" = p_redirectedsiteid, "redirectedwebid" = p_redirectedwebid, "force" = p_force
WHERE "webapplicationid" = p_webapplicationid AND "packageid" = p_packageid AND "serverid" = p_serverid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updatePackageProcessedDetails(p_virtualserverid uuid, p_sequencekey text, p_newlastprocessedsequencenumber bigint, p_newnextsequencenumber bigint)
RETURNS integer AS $$
-- Returns the number of rows changed (what ExecuteNonQuery reports).
WITH u AS (UPDATE SequenceKeys SET "lastprocessedsequencenumber" = p_newlastprocessedsequencenumber, "nextsequencenumber" = p_newnextsequencenumber,
    "lastprocesseddate" = getutcdate()
    WHERE "virtualserverid" = p_virtualserverid AND "sequencekey" = p_sequencekey RETURNING 1)
SELECT count(*)::integer FROM u;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updatePackageState(p_packageid uuid, p_virtualserverid uuid, p_localfamilyid uuid, p_mapfamilyid uuid, p_bitbucketdata boolean, p_state integer, p_status integer, p_statedate timestamp, p_statusmessage text, p_datastate integer, p_force boolean, p_deleted boolean, OUT p_newstatedate timestamp, OUT p_successful boolean)
RETURNS record AS $$
-- The state is written unless another writer changed it after StateDate (unless Force). A changed state,
-- status or data state marks the package's connections for an update (getConnectionUpdatedPackages).
DECLARE n integer;
BEGIN
    UPDATE ReplicationPackages SET "state" = p_state, "status" = p_status, "statusmessage" = p_statusmessage,
        "connectionsupdated" = "connectionsupdated" OR "state" IS DISTINCT FROM p_state OR "status" IS DISTINCT FROM p_status
            OR "datastate" IS DISTINCT FROM COALESCE(p_datastate, "datastate"),
        "datastate" = COALESCE(p_datastate, "datastate"), "bitbucketdata" = COALESCE(p_bitbucketdata, "bitbucketdata"),
        "deleted" = COALESCE(p_deleted, "deleted"), "statedate" = getutcdate(), "modified" = getutcdate()
    WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid
      AND (p_force OR p_statedate IS NULL OR "statedate" IS NULL OR "statedate" <= p_statedate);
    GET DIAGNOSTICS n = ROW_COUNT;
    p_successful := n > 0;
    SELECT "statedate" INTO p_newstatedate FROM ReplicationPackages WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid;
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION updatePublishServer(p_remoteid uuid, p_virtualserverid uuid, p_name text, p_rootcontainerurl text, p_enabled boolean, p_captureevents boolean, p_processqueueitems boolean, p_packagedatapath text, p_cachepath text, p_schedulemilliseconds integer, p_lastprocesstime timestamp, p_maintenanceinterval integer, p_remapdomain boolean, p_remapdomainname text, p_transportpriority integer, p_remoteexportpath boolean, p_remoteusername text, p_remotepassword text, p_rdccacheenabled boolean, p_rdcdynamiccacheenabled boolean, p_importdirectorysize real, p_exportdirectorysize real, p_cachedirectorysize real, p_lastdirectorysizerefreshtime timestamp, p_manualstatuspagerefresh boolean, p_remapuserlookup boolean, p_remapusertositeowner boolean, p_maxreplicatedeventsdays integer, p_passphrase text, p_maxreplicatedeventslogs integer, p_cleareventlogintervaltype integer, p_archiveeventloggingtype integer, p_archiveeventlogconfiguration text, p_defaultpackagefileformat smallint, p_typename text, p_assemblyname text, p_configuration text)
RETURNS SETOF PublishServers AS $$
UPDATE PublishServers SET "remoteid" = p_remoteid, "name" = p_name, "rootcontainerurl" = p_rootcontainerurl, "enabled" = p_enabled, "captureevents" = p_captureevents, "processqueueitems" = p_processqueueitems, "packagedatapath" = p_packagedatapath, "cachepath" = p_cachepath, "schedulemilliseconds" = p_schedulemilliseconds, "lastprocesstime" = p_lastprocesstime, "maintenanceinterval" = p_maintenanceinterval, "remapdomain" = p_remapdomain, "remapdomainname" = p_remapdomainname, "transportpriority" = p_transportpriority, "remoteexportpath" = p_remoteexportpath, "remoteusername" = p_remoteusername, "remotepassword" = p_remotepassword, "rdccacheenabled" = p_rdccacheenabled, "rdcdynamiccacheenabled" = p_rdcdynamiccacheenabled, "importdirectorysize" = p_importdirectorysize, "exportdirectorysize" = p_exportdirectorysize, "cachedirectorysize" = p_cachedirectorysize, "lastdirectorysizerefreshtime" = p_lastdirectorysizerefreshtime, "manualstatuspagerefresh" = p_manualstatuspagerefresh, "remapuserlookup" = p_remapuserlookup, "remapusertositeowner" = p_remapusertositeowner, "maxreplicatedeventsdays" = p_maxreplicatedeventsdays, "passphrase" = p_passphrase, "maxreplicatedeventslogs" = p_maxreplicatedeventslogs, "cleareventlogintervaltype" = p_cleareventlogintervaltype, "archiveeventloggingtype" = p_archiveeventloggingtype, "archiveeventlogconfiguration" = p_archiveeventlogconfiguration, "defaultpackagefileformat" = p_defaultpackagefileformat, "typename" = p_typename, "assemblyname" = p_assemblyname, "configuration" = p_configuration
WHERE "virtualserverid" = p_virtualserverid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updatePublishServerDirectorySizes(p_virtualserverid uuid, p_importdirectorysize real, p_exportdirectorysize real, p_cachedirectorysize real, p_lastdirectorysizerefreshtime timestamp)
RETURNS void AS $$
UPDATE PublishServers SET "importdirectorysize" = p_importdirectorysize, "exportdirectorysize" = p_exportdirectorysize, "cachedirectorysize" = p_cachedirectorysize, "lastdirectorysizerefreshtime" = p_lastdirectorysizerefreshtime WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updatePublishServerLastProcessTime(p_virtualserverid uuid, p_lastprocesstime timestamp)
RETURNS void AS $$
UPDATE PublishServers SET "lastprocesstime" = p_lastprocesstime WHERE "virtualserverid" = p_virtualserverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updatePublishServerRDCCacheLockCount(p_virtualserverid uuid, p_cachefile text, p_packageid uuid, p_increment boolean)
RETURNS void AS $$
BEGIN
    IF p_increment THEN
        INSERT INTO RDCCacheLocks (virtualserverid, cachefile, packageid) VALUES (p_virtualserverid, p_cachefile, p_packageid) ON CONFLICT DO NOTHING;
    ELSE
        DELETE FROM RDCCacheLocks WHERE virtualserverid = p_virtualserverid AND cachefile = p_cachefile AND packageid = p_packageid;
    END IF;
END;
$$ LANGUAGE plpgsql;
GO
CREATE OR REPLACE FUNCTION updateReplicationGroup(p_virtualserverid uuid, p_replicationgroupid uuid, p_name text, p_allowcustombinding boolean, p_autoaddtonewconnections boolean, p_autoenabletwoway boolean, p_defaultgroup boolean, p_mode integer, p_templateserverid integer)
RETURNS SETOF ReplicationGroups AS $$
UPDATE ReplicationGroups SET "name" = p_name, "allowcustombinding" = p_allowcustombinding, "autoaddtonewconnections" = p_autoaddtonewconnections, "autoenabletwoway" = p_autoenabletwoway, "defaultgroup" = p_defaultgroup, "mode" = p_mode, "templateserverid" = p_templateserverid
WHERE "virtualserverid" = p_virtualserverid AND "replicationgroupid" = p_replicationgroupid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationMapFamily(p_localfamilyid uuid, p_name text, p_replicationgroupid uuid, p_replicationgroupname text, p_enabled boolean, p_parentenabled boolean, p_ispaused boolean, p_hidden boolean, p_masterfamily boolean, p_runrulesoncreationwaonly boolean, p_scheduletype integer, p_replicationschedule integer, p_viewpermissions integer, p_editpermissions integer, p_author text, p_editor text, p_created timestamp, p_modified timestamp, p_classificationid uuid, p_siteid uuid, p_webid uuid, p_anchorrepositoryid text, p_packagefileformat integer, p_maxeventcount integer, p_lasteventrowadded timestamp)
RETURNS SETOF ReplicationMapFamilies AS $$
UPDATE ReplicationMapFamilies SET "name" = p_name, "replicationgroupid" = p_replicationgroupid, "replicationgroupname" = p_replicationgroupname, "enabled" = p_enabled, "parentenabled" = p_parentenabled, "ispaused" = p_ispaused, "hidden" = p_hidden, "masterfamily" = p_masterfamily, "runrulesoncreationwaonly" = p_runrulesoncreationwaonly, "scheduletype" = p_scheduletype, "replicationschedule" = p_replicationschedule, "viewpermissions" = p_viewpermissions, "editpermissions" = p_editpermissions, "author" = p_author, "editor" = p_editor, "created" = p_created, "modified" = p_modified, "classificationid" = p_classificationid, "siteid" = p_siteid, "webid" = p_webid, "anchorrepositoryid" = p_anchorrepositoryid, "packagefileformat" = p_packagefileformat, "maxeventcount" = p_maxeventcount, "lasteventrowadded" = p_lasteventrowadded
WHERE "localfamilyid" = p_localfamilyid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationMapFamilyLastEventRowAdded(p_localfamilyid uuid, p_lasteventrowadded timestamp)
RETURNS void AS $$
UPDATE ReplicationMapFamilies SET "lasteventrowadded" = p_lasteventrowadded WHERE "localfamilyid" = p_localfamilyid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationMapFamilyModifiedTime(p_localfamilyid uuid, p_modified timestamp)
RETURNS void AS $$
UPDATE ReplicationMapFamilies SET "modified" = p_modified WHERE "localfamilyid" = p_localfamilyid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationMapParent(p_virtualserverid uuid, p_localfamilyid uuid, p_oldparentmapid uuid, p_newparentmapid uuid)
RETURNS void AS $$
UPDATE ReplicationObjects SET "inheritancereplicationmapid" = p_newparentmapid WHERE "virtualserverid" = p_virtualserverid AND "localfamilyid" = p_localfamilyid AND "inheritancereplicationmapid" = p_oldparentmapid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationMapSiteID(p_virtualserverid uuid, p_oldsiteid uuid, p_newsiteid uuid)
RETURNS void AS $$
UPDATE ReplicationObjects SET "siteid" = p_newsiteid WHERE "virtualserverid" = p_virtualserverid AND "siteid" = p_oldsiteid;
UPDATE ReplicationMapFamilies SET "siteid" = p_newsiteid WHERE "virtualserverid" = p_virtualserverid AND "siteid" = p_oldsiteid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationObject(p_replicationobjectid uuid, p_virtualserverid uuid, p_localfamilyid uuid, p_siteid uuid, p_webid uuid, p_anchorrepositoryid text, p_classificationid uuid, p_initialreplicationperformed boolean, p_enabled boolean, p_inheritancereplicationmapid uuid, p_inheritparentsettings boolean, p_fullreplication boolean, p_listremapid uuid, p_columnmatching boolean, p_replicatealllists boolean, p_originalmapserverid uuid, p_originalmapservername text, p_originalmaplocation text, p_author text, p_editor text, p_created timestamp, p_modified timestamp, p_eventsettings text)
RETURNS SETOF ReplicationObjects AS $$
UPDATE ReplicationObjects SET "virtualserverid" = p_virtualserverid, "siteid" = p_siteid, "webid" = p_webid, "anchorrepositoryid" = p_anchorrepositoryid, "classificationid" = p_classificationid, "initialreplicationperformed" = p_initialreplicationperformed, "enabled" = p_enabled, "inheritancereplicationmapid" = p_inheritancereplicationmapid, "inheritparentsettings" = p_inheritparentsettings, "fullreplication" = p_fullreplication, "listremapid" = p_listremapid, "columnmatching" = p_columnmatching, "replicatealllists" = p_replicatealllists, "originalmapserverid" = p_originalmapserverid, "originalmapservername" = p_originalmapservername, "originalmaplocation" = p_originalmaplocation, "author" = p_author, "editor" = p_editor, "created" = p_created, "modified" = p_modified, "eventsettings" = p_eventsettings
WHERE "replicationobjectid" = p_replicationobjectid AND "localfamilyid" = p_localfamilyid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationObjectEvents(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid, p_eventgroupid uuid, p_event integer)
RETURNS SETOF ReplicationObjectEvents AS $$
UPDATE ReplicationObjectEvents SET "virtualserverid" = p_virtualserverid
WHERE "localfamilyid" = p_localfamilyid AND "replicationobjectid" = p_replicationobjectid AND "eventgroupid" = p_eventgroupid AND "event" = p_event
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationObjectList(p_virtualserverid uuid, p_localfamilyid uuid, p_replicationobjectid uuid, p_listid uuid, p_replicate boolean, p_replicatedoctemplate boolean, p_relinkforms boolean)
RETURNS SETOF ReplicationObjectLists AS $$
UPDATE ReplicationObjectLists SET "virtualserverid" = p_virtualserverid, "replicate" = p_replicate, "replicatedoctemplate" = p_replicatedoctemplate, "relinkforms" = p_relinkforms
WHERE "localfamilyid" = p_localfamilyid AND "replicationobjectid" = p_replicationobjectid AND "listid" = p_listid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationObjectServer(p_replicationobjectserverid uuid, p_enabled boolean, p_siteid uuid, p_webid uuid, p_url text, p_webtitle text, p_absolutebinding boolean, p_status integer)
RETURNS SETOF ReplicationObjectServers AS $$
UPDATE ReplicationObjectServers SET "enabled" = p_enabled, "siteid" = p_siteid, "webid" = p_webid, "url" = p_url, "webtitle" = p_webtitle, "absolutebinding" = p_absolutebinding, "status" = p_status
WHERE "replicationobjectserverid" = p_replicationobjectserverid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationPackage(p_packageid uuid, p_localfamilyid uuid, p_familyid uuid, p_virtualserverid uuid, p_originalvirtualserverid uuid, p_specificserver text, p_targetid uuid, p_sequencekey text, p_sequencenumber bigint, p_siteid uuid, p_webid uuid, p_repositoryid text, p_conflictcount integer, p_bitbucketdata boolean, p_classificationid uuid, p_adaptive boolean, p_neededdatastate smallint, p_statusmessage text, p_queueitemcount integer, p_destinationurl text, p_maptype integer, p_replicationobjectid uuid, p_prevpackageid uuid, p_prevsequencenumber bigint, p_queuesetname text, p_mapname text, p_groupname text, p_eventcount integer, p_deleted boolean)
RETURNS SETOF ReplicationPackages AS $$
UPDATE ReplicationPackages SET "localfamilyid" = p_localfamilyid, "familyid" = p_familyid, "originalvirtualserverid" = p_originalvirtualserverid, "specificserver" = p_specificserver, "targetid" = p_targetid, "sequencekey" = p_sequencekey, "sequencenumber" = p_sequencenumber, "siteid" = p_siteid, "webid" = p_webid, "repositoryid" = p_repositoryid, "conflictcount" = p_conflictcount, "bitbucketdata" = p_bitbucketdata, "classificationid" = p_classificationid, "adaptive" = p_adaptive, "neededdatastate" = p_neededdatastate, "statusmessage" = p_statusmessage, "queueitemcount" = p_queueitemcount, "destinationurl" = p_destinationurl, "maptype" = p_maptype, "replicationobjectid" = p_replicationobjectid, "prevpackageid" = p_prevpackageid, "prevsequencenumber" = p_prevsequencenumber, "queuesetname" = p_queuesetname, "mapname" = p_mapname, "groupname" = p_groupname, "eventcount" = p_eventcount, "deleted" = p_deleted
WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationPackageEvent(p_packageid uuid, p_virtualserverid uuid, p_eventid uuid, p_event integer, p_subevent integer, p_description text, p_status integer, p_statusmessage text, p_statusdate timestamp, p_errordetails text, p_origineventid uuid, p_origineventcapturetime timestamp, p_originwebapplication text, p_retrycount integer, p_retrystartdate timestamp)
RETURNS SETOF ReplicationPackageEvents AS $$
UPDATE ReplicationPackageEvents SET "event" = p_event, "subevent" = p_subevent, "description" = p_description, "status" = p_status, "statusmessage" = p_statusmessage, "statusdate" = p_statusdate, "errordetails" = p_errordetails, "origineventid" = p_origineventid, "origineventcapturetime" = p_origineventcapturetime, "originwebapplication" = p_originwebapplication, "retrycount" = p_retrycount, "retrystartdate" = p_retrystartdate
WHERE "packageid" = p_packageid AND "virtualserverid" = p_virtualserverid AND "eventid" = p_eventid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationQueueItem(p_virtualserverid uuid, p_id uuid, p_serverid integer, p_siteid uuid, p_webid uuid, p_replicationdirection integer, p_logicaldirection integer, p_priority integer, p_accepteddate timestamp, p_serializationdate timestamp, p_containsconflict boolean, p_queuesetname text, p_retrycount smallint, p_status integer, p_statusmessage text, p_downloadstarteddate timestamp, p_downloadcompletiondate timestamp, p_applyingdate timestamp, p_applieddate timestamp, p_bitsjobid uuid, p_state integer, p_ignoreerrorevents boolean, p_currentsize bigint, p_totaltransferredsize bigint, p_percenttransfer smallint, p_totalpackagesize bigint, p_bitsjobtype integer, p_bitstimeremaining integer, p_filecrc bigint, p_filename text, p_eventcount integer, p_existingstatusdate timestamp, p_statusdate timestamp, p_packagesequencekey text, p_packagesequencenumber bigint, p_enginename text)
RETURNS SETOF ReplicationQueueItems AS $$
UPDATE ReplicationQueueItems SET "virtualserverid" = p_virtualserverid, "serverid" = p_serverid, "siteid" = p_siteid, "webid" = p_webid, "replicationdirection" = p_replicationdirection, "logicaldirection" = p_logicaldirection, "priority" = p_priority, "accepteddate" = p_accepteddate, "serializationdate" = p_serializationdate, "containsconflict" = p_containsconflict, "queuesetname" = p_queuesetname, "retrycount" = p_retrycount, "status" = p_status, "statusmessage" = p_statusmessage, "downloadstarteddate" = p_downloadstarteddate, "downloadcompletiondate" = p_downloadcompletiondate, "applyingdate" = p_applyingdate, "applieddate" = p_applieddate, "bitsjobid" = p_bitsjobid, "state" = p_state, "ignoreerrorevents" = p_ignoreerrorevents, "currentsize" = p_currentsize, "totaltransferredsize" = p_totaltransferredsize, "percenttransfer" = p_percenttransfer, "totalpackagesize" = p_totalpackagesize, "bitsjobtype" = p_bitsjobtype, "bitstimeremaining" = p_bitstimeremaining, "filecrc" = p_filecrc, "filename" = p_filename, "eventcount" = p_eventcount, "existingstatusdate" = p_existingstatusdate, "statusdate" = p_statusdate, "packagesequencekey" = p_packagesequencekey, "packagesequencenumber" = p_packagesequencenumber, "enginename" = p_enginename
WHERE "id" = p_id
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationQueueItemServerForAdaptedMode(p_id uuid, p_serverid integer, p_logicaldirection integer, p_adapterserverid integer)
RETURNS void AS $$
UPDATE ReplicationQueueItems SET "serverid" = p_serverid, "logicaldirection" = p_logicaldirection, "adapterserverid" = p_adapterserverid WHERE "id" = p_id;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicationQueueItemStatusMessage(p_id uuid, p_packageid uuid, p_serverid integer, p_logicaldirection integer, p_statusmessage text)
RETURNS void AS $$
UPDATE ReplicationQueueItems SET "statusmessage" = p_statusmessage, "statusdate" = getutcdate() WHERE "id" = p_id;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateReplicatorEvent(p_eventid integer, p_eventgroupid uuid, p_eventtitle text, p_eventdescription text, p_assemblyname text, p_sharepointeventclass text, p_eventcontrollerclass text, p_visible boolean, p_enabled boolean, p_addtomaps boolean, p_minrepversion text, p_replicatorversionmatch smallint, p_sharepointversion text, p_lowerversionlimit text, p_upperversionlimit text)
RETURNS SETOF ReplicatorEvents AS $$
UPDATE ReplicatorEvents SET "eventtitle" = p_eventtitle, "eventdescription" = p_eventdescription, "assemblyname" = p_assemblyname, "sharepointeventclass" = p_sharepointeventclass, "eventcontrollerclass" = p_eventcontrollerclass, "visible" = p_visible, "enabled" = p_enabled, "addtomaps" = p_addtomaps, "minrepversion" = p_minrepversion, "replicatorversionmatch" = p_replicatorversionmatch, "sharepointversion" = p_sharepointversion, "lowerversionlimit" = p_lowerversionlimit, "upperversionlimit" = p_upperversionlimit
WHERE "eventid" = p_eventid AND "eventgroupid" = p_eventgroupid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateRule(p_virtualserverid uuid, p_ruleid uuid, p_serverfilter smallint, p_selectedservers text, p_name text, p_description text, p_itemtype integer, p_processlocation smallint, p_enabled boolean, p_conditionstate bytea, p_actionstate bytea, p_checkpreviousversion boolean, p_action smallint, p_scope integer, p_mode integer, p_ruleorder integer)
RETURNS SETOF Rules AS $$
UPDATE Rules SET "virtualserverid" = p_virtualserverid, "serverfilter" = p_serverfilter, "selectedservers" = p_selectedservers, "name" = p_name, "description" = p_description, "itemtype" = p_itemtype, "processlocation" = p_processlocation, "enabled" = p_enabled, "conditionstate" = p_conditionstate, "actionstate" = p_actionstate, "checkpreviousversion" = p_checkpreviousversion, "action" = p_action, "scope" = p_scope, "mode" = p_mode, "ruleorder" = p_ruleorder
WHERE "ruleid" = p_ruleid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateRuleProvider(p_virtualserverid uuid, p_providerid uuid, p_providertype integer, p_uiorder integer, p_name text, p_assemblyname text, p_classname text, p_processlocation smallint, p_scope integer, p_mode integer, p_usercontrolname text)
RETURNS SETOF RuleProviders AS $$
UPDATE RuleProviders SET "providertype" = p_providertype, "uiorder" = p_uiorder, "name" = p_name, "assemblyname" = p_assemblyname, "classname" = p_classname, "processlocation" = p_processlocation, "scope" = p_scope, "mode" = p_mode, "usercontrolname" = p_usercontrolname
WHERE "virtualserverid" = p_virtualserverid AND "providerid" = p_providerid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateServer(p_serverid integer, p_virtualserverid uuid, p_remotevirtualserverid uuid, p_name text, p_address text, p_protocol text, p_port integer, p_maxretrycount smallint, p_maxretrycountbeforepause smallint, p_pauseduration smallint, p_domain text, p_username text, p_password text, p_enableoutbound boolean, p_enableinbound boolean, p_captureevents boolean, p_conflictprocessing smallint, p_emailoriginaluser boolean, p_emailupdateuser boolean, p_emailsiteadmins boolean, p_emailspecificusers boolean, p_emailspecificusersemailaddresses text, p_status smallint, p_replicationmode integer, p_version text, p_transportpriority integer, p_kerberos boolean, p_ignoreremoteservervalidation boolean, p_compressionscheme smallint, p_rdcversion integer, p_rdcsizethreshold real, p_transport smallint, p_replicatorversion text, p_verbosity smallint, p_priority integer, p_expectedspeed integer, p_actualspeed integer, p_secondaryurl text, p_secondaryusername text, p_secondarypassword text, p_packagepassword text, p_passphrase text, p_enablepauseconnection boolean, p_typename text, p_assemblyname text, p_configuration text)
RETURNS SETOF Servers AS $$
UPDATE Servers SET "remotevirtualserverid" = p_remotevirtualserverid, "name" = p_name, "address" = p_address, "protocol" = p_protocol, "port" = p_port, "maxretrycount" = p_maxretrycount, "maxretrycountbeforepause" = p_maxretrycountbeforepause, "pauseduration" = p_pauseduration, "domain" = p_domain, "username" = p_username, "password" = p_password, "enableoutbound" = p_enableoutbound, "enableinbound" = p_enableinbound, "captureevents" = p_captureevents, "conflictprocessing" = p_conflictprocessing, "emailoriginaluser" = p_emailoriginaluser, "emailupdateuser" = p_emailupdateuser, "emailsiteadmins" = p_emailsiteadmins, "emailspecificusers" = p_emailspecificusers, "emailspecificusersemailaddresses" = p_emailspecificusersemailaddresses, "status" = p_status, "replicationmode" = p_replicationmode, "version" = p_version, "transportpriority" = p_transportpriority, "kerberos" = p_kerberos, "ignoreremoteservervalidation" = p_ignoreremoteservervalidation, "compressionscheme" = p_compressionscheme, "rdcversion" = p_rdcversion, "rdcsizethreshold" = p_rdcsizethreshold, "transport" = p_transport, "replicatorversion" = p_replicatorversion, "verbosity" = p_verbosity, "priority" = p_priority, "expectedspeed" = p_expectedspeed, "actualspeed" = p_actualspeed, "secondaryurl" = p_secondaryurl, "secondaryusername" = p_secondaryusername, "secondarypassword" = p_secondarypassword, "packagepassword" = p_packagepassword, "passphrase" = p_passphrase, "enablepauseconnection" = p_enablepauseconnection, "typename" = p_typename, "assemblyname" = p_assemblyname, "configuration" = p_configuration
WHERE "serverid" = p_serverid AND "virtualserverid" = p_virtualserverid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateServerProcessingTime(p_virtualserverid uuid, p_serverid integer)
RETURNS void AS $$
UPDATE Servers SET "lastprocesstime" = getutcdate() WHERE "virtualserverid" = p_virtualserverid AND "serverid" = p_serverid;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateSharePointEvent(p_eventid uuid, p_replicationobjectid uuid, p_webid uuid, p_siteid uuid, p_preprocessingrequired boolean, p_specificserver text, p_classificationid uuid, p_event integer, p_subevent integer, p_repositoryid text, p_parentrepositoryid text, p_folderpath text)
RETURNS SETOF SharePointEvents AS $$
UPDATE SharePointEvents SET "replicationobjectid" = p_replicationobjectid, "webid" = p_webid, "siteid" = p_siteid, "preprocessingrequired" = p_preprocessingrequired, "specificserver" = p_specificserver, "classificationid" = p_classificationid, "event" = p_event, "subevent" = p_subevent, "repositoryid" = p_repositoryid, "parentrepositoryid" = p_parentrepositoryid, "folderpath" = p_folderpath
WHERE "eventid" = p_eventid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateSharePointEventRule(p_eventid uuid, p_sequencenumber bigint, p_ruleid uuid, p_rulename text, p_rulestatusmessage text, p_ruleactionproviderid uuid, p_ruleactionname text)
RETURNS SETOF SharePointEventRules AS $$
UPDATE SharePointEventRules SET "ruleid" = p_ruleid, "rulename" = p_rulename, "rulestatusmessage" = p_rulestatusmessage, "ruleactionproviderid" = p_ruleactionproviderid, "ruleactionname" = p_ruleactionname
WHERE "eventid" = p_eventid AND "sequencenumber" = p_sequencenumber
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateSupportedWSSVersion(p_version text, p_friendlyname text, p_product text, p_wssversionnumber integer, p_minreplicatorversion text, p_supported boolean, p_contentdbextendscript text, p_contentdbunextendscript text, p_contentdbextendtouchupscript text, p_contentdbunextendtouchupscript text, p_contentdbportalextendscript text, p_contentdbportalunextendscript text, p_configdbextendscript text, p_configdbunextendscript text, p_socialdbextendscript text, p_socialdbunextendscript text)
RETURNS void AS $$
UPDATE SupportedWSSVersions SET "friendlyname" = p_friendlyname, "product" = p_product, "wssversionnumber" = p_wssversionnumber, "minreplicatorversion" = p_minreplicatorversion, "supported" = p_supported, "contentdbextendscript" = p_contentdbextendscript, "contentdbunextendscript" = p_contentdbunextendscript, "contentdbextendtouchupscript" = p_contentdbextendtouchupscript, "contentdbunextendtouchupscript" = p_contentdbunextendtouchupscript, "contentdbportalextendscript" = p_contentdbportalextendscript, "contentdbportalunextendscript" = p_contentdbportalunextendscript, "configdbextendscript" = p_configdbextendscript, "configdbunextendscript" = p_configdbunextendscript, "socialdbextendscript" = p_socialdbextendscript, "socialdbunextendscript" = p_socialdbunextendscript WHERE "version" = p_version;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateTransport(p_transportid uuid, p_serverid integer, p_virtualserverid uuid, p_remotevirtualserverid uuid, p_transportmode integer, p_notificationtype integer, p_configurationtype integer, p_priority integer, p_expectedspeed integer, p_actualspeed integer, p_enableloginterpreting boolean, p_logimportpath text, p_loginterpreterassemblyqualifiedname text, p_protocolconfiguration text)
RETURNS SETOF Transports AS $$
UPDATE Transports SET "serverid" = p_serverid, "virtualserverid" = p_virtualserverid, "remotevirtualserverid" = p_remotevirtualserverid, "transportmode" = p_transportmode, "notificationtype" = p_notificationtype, "configurationtype" = p_configurationtype, "priority" = p_priority, "expectedspeed" = p_expectedspeed, "actualspeed" = p_actualspeed, "enableloginterpreting" = p_enableloginterpreting, "logimportpath" = p_logimportpath, "loginterpreterassemblyqualifiedname" = p_loginterpreterassemblyqualifiedname, "protocolconfiguration" = p_protocolconfiguration
WHERE "transportid" = p_transportid
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateTransportJob(p_id uuid, p_enginename text, p_queueitemid uuid, p_transportmode integer, p_transportid uuid, p_displayname text, p_owner text, p_description text, p_state integer, p_jobtype integer, p_priority text, p_bytestotal bigint, p_bytestransferred bigint, p_creationtime timestamp, p_modificationtime timestamp, p_transfercompletiontime timestamp, p_filestransferred integer, p_filestotal integer, p_errorcount integer, p_errormessage text)
RETURNS SETOF TransportJobs AS $$
UPDATE TransportJobs SET "enginename" = p_enginename, "queueitemid" = p_queueitemid, "transportmode" = p_transportmode, "transportid" = p_transportid, "displayname" = p_displayname, "owner" = p_owner, "description" = p_description, "state" = p_state, "jobtype" = p_jobtype, "priority" = p_priority, "bytestotal" = p_bytestotal, "bytestransferred" = p_bytestransferred, "creationtime" = p_creationtime, "modificationtime" = p_modificationtime, "transfercompletiontime" = p_transfercompletiontime, "filestransferred" = p_filestransferred, "filestotal" = p_filestotal, "errorcount" = p_errorcount, "errormessage" = p_errormessage
WHERE "id" = p_id
RETURNING *;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateUserMapping(p_virtualserverid uuid, p_olduser text)
RETURNS SETOF UserMappings AS $$
SELECT * FROM UserMappings WHERE "virtualserverid" = p_virtualserverid AND "olduser" = p_olduser;
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION updateWorkItem(p_id uuid, OUT p_updatedtime timestamp)
RETURNS timestamp AS $$
UPDATE WorkItems SET "updatedtime" = getutcdate() WHERE "id" = p_id RETURNING "updatedtime";
$$ LANGUAGE sql;
GO
CREATE OR REPLACE FUNCTION UpdateWorkItemActiveItemId(p_id uuid, p_activeitemid uuid, p_description text)
RETURNS void AS $$
UPDATE WorkItems SET "activeitemid" = p_activeitemid, "description" = p_description, "updatedtime" = getutcdate() WHERE "id" = p_id;
$$ LANGUAGE sql;
GO
