#!/usr/bin/env bash
# Stands in for what the product's install and Windows itself put in the local machine's registry, written into
# Mono's registry (/etc/mono/registry) for the values the code reads on its jobs' paths:
# - Software\Brabefen\Replicator InstallLocation: the install folder (Replicator.InstallLocation; the packages'
#   data folders lie under it), by default /tmp/lorvevex/, else the first argument.
# - Windows' policy key EnableLUA (UAC off, 0: the wizard, ConfigureWebApplication, the publish servers).
# - .NET Framework Setup\NDP\v4: the installed framework (the wizard's prerequisite check).
# Run as root (Mono keeps the local machine's registry under /etc). The values are written again on every run.
set -euo pipefail
location=${1:-/tmp/lorvevex/}
mkdir -p "$location"
csharp -e "
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Brabefen\Replicator\").SetValue(\"InstallLocation\", \"$location\");
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System\").SetValue(\"EnableLUA\", 0);
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\").SetValue(\"Version\", \"4.8.03761\");
"
echo "registry values written (InstallLocation $location)"
