#!/usr/bin/env bash
# Sets up this machine's PostgreSQL for the replicator, as the product's own install would set up
# SQL Server: starts the server, makes the role the SqlHelper stand-in logs on with (setting
# Lorvevex.PostgreSQL, default Host=127.0.0.1;Username=lorvevex;Password=lorvevex) and, for the
# stand-in farm's configuration database and each content database (and any name given on the
# command line), the replicator database "<name>_Lorvevex" (in lower case, as the stand-in maps
# it) with the schema and procedures of the embedded Replicator.sql and its settings row.
# It also gives a database "master" the view sysdatabases (see below).
# Run as root. A database that exists already is left as it is.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
script="$here/../src/Lorvevex/Replicator/Utilities/Databases/DBScripts/Replicator/Replicator.sql"

version=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start >/dev/null 2>&1 || true
for i in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done

su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'lorvevex'\"" | grep -q 1 ||
    su postgres -c "psql -qc \"CREATE ROLE lorvevex LOGIN SUPERUSER PASSWORD 'lorvevex'\""

export PGPASSWORD=lorvevex PGOPTIONS="-c client_min_messages=warning"
# SQL Server's master..sysdatabases, which Database.DatabaseExists reads (catalog MASTER): the
# names of PostgreSQL's databases, compared without regard to case as SQL Server's default collation does.
psql -qtAh 127.0.0.1 -U lorvevex -d postgres -c "SELECT 1 FROM pg_database WHERE datname = 'master'" | grep -q 1 ||
    createdb -h 127.0.0.1 -U lorvevex master
psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U lorvevex -d master -c "CREATE COLLATION IF NOT EXISTS ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false)" \
    -c "CREATE OR REPLACE VIEW sysdatabases AS SELECT datname::text COLLATE ci AS name FROM pg_database"
for name in SharePoint_Config WSS_Content "$@"; do
    db=$(echo "${name}_Lorvevex" | tr '[:upper:]' '[:lower:]')
    psql -qtAh 127.0.0.1 -U lorvevex -d postgres -c "SELECT 1 FROM pg_database WHERE datname = '$db'" | grep -q 1 && continue
    createdb -h 127.0.0.1 -U lorvevex "$db"
    # The batches are separated by GO lines (Database.getSQLScripts); psql takes the script without them.
    sed '/^GO$/d' "$script" | psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U lorvevex -d "$db" >/dev/null
    # The settings row ReplicatorDatabase.addInitialSettings adds after the script.
    psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U lorvevex -d "$db" -c "INSERT INTO ReplicatorConfig (Version, FarmState, FarmStateChangeEngine, UNCPath, UNCUserName, UNCPassword, LocalAdminUserName, LocalAdminPassword, EnableTelemetry, EnableMinimalHooksMode, AdminFarmName, AdminFarmID, FarmID, FarmSettingsProxyWebAppID, FarmFriendlyName, AdminFarmReportingEmailAddresses, TornenorUserName, TornenorPassword, EnableKPIPushToMonitor, LastAttemptKPIPushToMonitor, LastSuccessKPIPushToMonitor) VALUES ('7.4.9.5', 0, '', '', '', '', '', '', 1, 0, '', '00000000-0000-0000-0000-000000000000', '00000000-0000-0000-0000-000000000000', '00000000-0000-0000-0000-000000000000', '', '', '', '', 0, getutcdate(), getutcdate())"
    # The supported SharePoint versions (SupportedWSSVersions.xml, embedded in 011), copied in as the database is made.
    psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U lorvevex -d "$db" -c "INSERT INTO SupportedWSSVersions (version, friendlyname, product, wssversionnumber, minreplicatorversion, supported, contentdbextendscript, contentdbunextendscript, contentdbextendtouchupscript, contentdbunextendtouchupscript, contentdbportalextendscript, contentdbportalunextendscript, configdbextendscript, configdbunextendscript, socialdbextendscript, socialdbunextendscript) VALUES ('12.0.0.6421', 'Windows SharePoint Services 3.0', 'WSS', 3, '0.0.0.0', true, '', '', '', '', '', '', '', '', '', '')"
    # The list and list item events of the code's EventIds (007) that maps select and the engine packages, and the system events of a map (ReplicationMap.SupportedSystemEvents), for WSS 3.0 (12),
    # as ReplicatorEventsCollection.Add makes an event (enabled, added to maps, queueable, capturable), in the Binary and pkg package formats (the web applications' default is pkg).
    psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U lorvevex -d "$db" -c "INSERT INTO ReplicatorEvents (eventid, eventgroupid, eventtitle, eventdescription, assemblyname, sharepointeventclass, eventcontrollerclass, visible, enabled, queueable, captureable, requirehooks, packageformats, addtomaps, sharepointversion, lowerversionlimit, upperversionlimit) SELECT e.id, e.grp::uuid, e.title, e.title, '', '', '', true, true, true, true, false, 1, true, '12', '', '' FROM (VALUES (0, 'dcf36ac6-e09b-11da-95cc-00e08161165f', 'ListItemAdd'), (1, 'dcf36ac6-e09b-11da-95cc-00e08161165f', 'ListItemUpdate'), (2, 'dcf36ac6-e09b-11da-95cc-00e08161165f', 'ListItemDelete'), (5, 'dcf36ac6-e09b-11da-95cc-00e08161165f', 'FolderAdd'), (6, 'dcf36ac6-e09b-11da-95cc-00e08161165f', 'FolderUpdate'), (7, 'dcf36ac6-e09b-11da-95cc-00e08161165f', 'FolderDelete'), (100, '591561C6-7387-11DB-92F1-412D56D89593', 'ListAdd'), (101, '591561C6-7387-11DB-92F1-412D56D89593', 'ListUpdate'), (102, '591561C6-7387-11DB-92F1-412D56D89593', 'ListDelete'), (103, '28d0b326-4216-4422-991b-1e85b4779854', 'ListClear'), (8, '28d0b326-4216-4422-991b-1e85b4779854', 'ListItemQueueVersions'), (900, '28d0b326-4216-4422-991b-1e85b4779854', 'ReplicationMapAdd'), (901, '28d0b326-4216-4422-991b-1e85b4779854', 'ReplicationMapUpdate'), (902, '28d0b326-4216-4422-991b-1e85b4779854', 'ReplicationMapDelete'), (910, '28d0b326-4216-4422-991b-1e85b4779854', 'MapFamilyAdd'), (911, '28d0b326-4216-4422-991b-1e85b4779854', 'MapFamilyUpdate'), (912, '28d0b326-4216-4422-991b-1e85b4779854', 'MapFamilyDelete'), (950, '28d0b326-4216-4422-991b-1e85b4779854', 'ListItemDeleteRule'), (970, '28d0b326-4216-4422-991b-1e85b4779854', 'AdminFarmSettingsUpdate'), (980, '28d0b326-4216-4422-991b-1e85b4779854', 'KPIResultsUpdate')) AS e(id, grp, title)"
    echo "replicator database $db ready"
done
