#!/usr/bin/env bash
# Stands in for IIS and the SharePoint web front end: one site for each web application of a stand-in farm (and its
# Central Administration), served by Mono's ASP.NET (fastcgi-mono-server4) behind nginx on 127.0.0.1.
#   webhost.sh make  <farm folder>   writes the sites under <farm folder>/web (after `dotnet build` of 005)
#   webhost.sh start <farm folder>   starts nginx and one fastcgi-mono-server4 a site (pid files in <farm folder>/web)
#   webhost.sh stop  <farm folder>   stops them
# Settings (environment, read by make): SPSTUB_WEBAPPLICATIONS (URLs separated by ';'), SPSTUB_CENTRALADMINURL
# (http://127.0.0.1:2013), WEBHOST_FASTCGIOFFSET (a site's FastCGI port is its port plus this, 1000),
# WEBHOST_CAFASTCGIPORT (Central Administration's FastCGI port, else by the offset), SPSTUB_CONFIGDATABASENAME, SPSTUB_CONTENTDATABASENAME,
# LORVEVEX_POSTGRESQL, LORVEVEX_LICENSESERVERURL (http://127.0.0.1:8091/license/licenseservice.asmx),
# SPSTUB_FARMADMIN, SPSTUB_DATABASESERVER (127.0.0.1), SPSTUB_BUILDVERSION, SPSTUB_SETUPPATH.
set -euo pipefail
repo=$(cd "$(dirname "$0")/../.." && pwd)
[ $# -eq 2 ] || { echo "usage: $0 make|start|stop <farm folder>" >&2; exit 2; }
mkdir -p "$2"
farm=$(cd "$2" && pwd)
web=$farm/web

make_sites() {
    local bin=$repo/005_LorvevexReplicatorWebService/bin/Debug ca=${SPSTUB_CENTRALADMINURL:-http://127.0.0.1:2013}
    [ -f "$bin/Lorvevex.Replicator.WebService.dll" ] || { echo "build 005_LorvevexReplicatorWebService first" >&2; exit 1; }
    rm -rf "$web" && mkdir -p "$web/tmp"
    # The features the install reads under the SharePoint root (SPUtility.GetGenericSetupPath).
    local setup=${SPSTUB_SETUPPATH:-${TMPDIR:-/tmp}/spstub/15}
    mkdir -p "$setup/TEMPLATE" && cp -r "$repo/011_Lorvevex/TEMPLATE/FEATURES" "$setup/TEMPLATE/"
    local url port fport site
    for url in $(echo "${SPSTUB_WEBAPPLICATIONS:-};$ca" | tr ';,' '  '); do
        port=$(echo "$url" | sed -E 's#^[a-z]+://[^:/]+:?([0-9]*).*#\1#'); port=${port:-80}
        site=$web/$port
        mkdir -p "$site/bin" "$site/_layouts/Lorvevex/Replicator"
        cp "$bin"/*.dll "$site/bin/"
        gcc -shared -fPIC -O2 -o "$site/bin/libadvapi32.so" "$repo/stubs/Win32/advapi32.c" -lcrypt
        cp "$repo"/005_LorvevexReplicatorWebService/src/*.asmx "$site/_layouts/Lorvevex/Replicator/"
        # Central Administration also serves them under _admin (TornenorServer's base URL), beside the admin pages.
        [ "$url" = "$ca" ] && mkdir -p "$site/_admin/Lorvevex/Replicator" && cp "$site"/_layouts/Lorvevex/Replicator/*.asmx "$site/_admin/Lorvevex/Replicator/"
        # The admin pages (003, 015, 018; where built): Central Administration's under _admin/Lorvevex/Replicator, the
        # site administration's under _layouts/Lorvevex/Replicator, the rule wizard's steps under its RuleUserControls.
        # A page's directive names its own Site1.Master; ReplicatorPage's MasterPageFile setter puts SharePoint's
        # master path in its place, where the site serves the same Site1.Master.
        local pages=$repo/018_LorvevexReplicatorSiteAdmin dest=$site/_layouts/Lorvevex/Replicator master=_layouts
        [ "$url" = "$ca" ] && pages=$repo/015_LorvevexReplicatorCentralAdmin dest=$site/_admin/Lorvevex/Replicator master=_admin
        if [ -d "$pages/bin/Debug" ]; then
            cp "$pages"/bin/Debug/*.dll "$site/bin/"
            mkdir -p "$dest/$master" "$site/_layouts/Lorvevex/Replicator/RuleUserControls" "$site/_layouts/15"
            cp "$repo"/003_LorvevexReplicator/src/RuleUserControls/*.ascx "$site/_layouts/Lorvevex/Replicator/RuleUserControls/"
            cp $(find "$pages/src" -name '*.aspx' -o -name '*.ascx') "$dest/"
            cp "$pages/src/Global.asax" "$site/"
            cp "$pages/src/$master/Site1.Master" "$dest/$master/"
            if [ "$url" = "$ca" ]; then
                cp "$repo/018_LorvevexReplicatorSiteAdmin/src/ReplicationPackageDetails_UC.ascx" "$dest/"
                cp "$pages/src/$master/Site1.Master" "$site/_admin/Admin.Master"
            else
                for m in 15/seattle.master applicationv4.master Application.Master; do cp "$pages/src/$master/Site1.Master" "$site/_layouts/$m"; done
            fi
        fi
        cat > "$site/web.config" <<EOF
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <configSections>
    <section name="Replicator" type="Lorvevex.Replicator.Utilities.ReplicatorConfigurationHandler, Brabefen.Replicator" />
  </configSections>
  <Replicator>
    <General />
  </Replicator>
  <appSettings>
    <add key="SPStub.FarmFolder" value="$farm" />
    <add key="SPStub.WebApplications" value="${SPSTUB_WEBAPPLICATIONS:-}" />
    <add key="SPStub.CentralAdminUrl" value="$ca" />
    <add key="SPStub.FarmAdmin" value="${SPSTUB_FARMADMIN:-}" />
    <add key="SPStub.DatabaseServer" value="${SPSTUB_DATABASESERVER:-127.0.0.1}" />
    <add key="SPStub.ConfigDatabaseName" value="${SPSTUB_CONFIGDATABASENAME:-SharePoint_Config}" />
    <add key="SPStub.ContentDatabaseName" value="${SPSTUB_CONTENTDATABASENAME:-WSS_Content}" />
    <add key="SPStub.BuildVersion" value="${SPSTUB_BUILDVERSION:-}" />
    <add key="SPStub.SetupPath" value="$setup" />
    <add key="Lorvevex.PostgreSQL" value="${LORVEVEX_POSTGRESQL:-}" />
    <add key="Brabefen.Licensing.ServerUrl" value="${LORVEVEX_LICENSESERVERURL:-http://127.0.0.1:8091/license/licenseservice.asmx}" />
  </appSettings>
  <system.web>
    <compilation debug="true" />
    <customErrors mode="Off" />
    <authentication mode="None" />
    <httpModules>
      <add name="SPRequestModule" type="Microsoft.SharePoint.ApplicationRuntime.SPRequestModule, Microsoft.SharePoint" />
    </httpModules>
  </system.web>
</configuration>
EOF
        fport=$((port + ${WEBHOST_FASTCGIOFFSET:-1000})); [ "$url" = "$ca" ] && fport=${WEBHOST_CAFASTCGIPORT:-$fport}
        # The web application's export folder, which the code makes an IIS virtual directory of (SPPublishServer:
        # _layouts/Lorvevex/Replicator/Export, its package data path): read from the farm's replicator database, so
        # make runs after replication is enabled; a path that isn't absolute (no install location) isn't served.
        local id export=
        id=$(grep -o "<WebApp Id=\"[^\"]*\" Name=\"[^\"]*\" Url=\"$url\"" "$farm/farm.xml" 2>/dev/null | cut -d'"' -f2) || true
        [ -n "$id" ] && export=$(PGPASSWORD=lorvevex psql -qtAh 127.0.0.1 -U lorvevex -d "$(echo "${SPSTUB_CONFIGDATABASENAME:-SharePoint_Config}_lorvevex" | tr '[:upper:]' '[:lower:]')" \
            -c "SELECT packagedatapath FROM PublishServers WHERE virtualserverid = '$id'" 2>/dev/null | grep '^/') || true
        echo "$port $fport $site $export" >> "$web/sites"
    done
    {
        echo "worker_processes 1; pid $web/nginx.pid; error_log $web/nginx.log;"
        echo "events { worker_connections 64; }"
        echo "http { access_log off; client_max_body_size 0; client_body_temp_path $web/tmp; fastcgi_temp_path $web/tmp;"
        while read -r port fport site export; do
            echo "  server { listen 127.0.0.1:$port; root $site; location / { fastcgi_pass 127.0.0.1:$fport;"
            echo "    include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; }"
            # The code joins the path and a file name with a backslash, which is a plain character in a Linux file name.
            [ -n "$export" ] && echo "    location /_layouts/Lorvevex/Replicator/Export/ { alias \"${export//\\/\\\\}\\\\\"; }"
            echo "  }"
        done < "$web/sites"
        echo "}"
    } > "$web/nginx.conf"
}

case $1 in
    make) make_sites ;;
    start)
        while read -r port fport site _; do
            # The sign-in stand-in (libadvapi32.so) is loaded from the site's bin.
            LD_LIBRARY_PATH=$site/bin nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fport" \
                > "$web/$port.log" 2>&1 < /dev/null &
            echo $! > "$web/fastcgi-$port.pid"
        done < "$web/sites"
        while read -r port fport site _; do   # until each listens (60 s at most)
            for i in $(seq 300); do (exec 3<>/dev/tcp/127.0.0.1/"$fport") 2>/dev/null && break; sleep 0.2; done
        done < "$web/sites"
        nginx -p "$web" -e "$web/nginx.log" -c "$web/nginx.conf" ;;
    stop)
        [ -f "$web/nginx.pid" ] && kill "$(cat "$web/nginx.pid")" || true
        for pid in "$web"/fastcgi-*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" && rm -f "$pid"; done; true ;;
    *) echo "usage: $0 make|start|stop <farm folder>" >&2; exit 2 ;;
esac
