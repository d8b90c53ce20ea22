/*
 * Writes, checks and removes one snap-in's registration under HKEY_LOCAL_MACHINE, keyed by the
 * snap-in name. The methods share only the fixed key path and the folder of the running assembly,
 * and each opens and closes its own registry key.
 */
using System;
using System.IO;
using System.Reflection;

using Microsoft.Win32;

namespace Lorvevex.Replicator.Commands
{
    /// <summary>
    /// Registers a Windows PowerShell snap-in the way PowerShell finds snap-ins: a key under
    /// PowerShellSnapIns naming the snap-in's assembly, which sits beside the wizard.
    /// </summary>
    public class PowerShellSnapInInstaller : IDisposable
    {
        private const string SNAP_INS_KEY = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns";

        /// <summary>
        /// The folder of the running assembly. It becomes both ApplicationBase and the folder in
        /// ModuleName, so the snap-in DLL must be deployed beside this assembly.
        /// </summary>
        private readonly string applicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public void InstallExtension(string name, string assemblyName, string vendor, string description, string descriptionIndirect)
        {
            // CreateSubKey opens the key when it already exists, so a second install overwrites
            // the values instead of failing. Writing under HKLM needs administrative rights.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SNAP_INS_KEY + @"\" + name))
            {
                key.SetValue("ApplicationBase", this.applicationBase);
                key.SetValue("AssemblyName", assemblyName);
                key.SetValue("ModuleName", Path.Combine(this.applicationBase, assemblyName + ".dll"));
                key.SetValue("PowerShellVersion", "1.0");
                key.SetValue("Vendor", vendor);
                // Joined with a comma: name "Snap" and vendor "Acme" give "Snap,Acme".
                key.SetValue("VendorIndirect", name + "," + vendor);
                key.SetValue("Description", description);
                // Joined with no separator, so descriptionIndirect must bring its own: name "Snap"
                // and ",Text" give "Snap,Text".
                key.SetValue("DescriptionIndirect", name + descriptionIndirect);
            }
        }

        public void UnInstallExtension(string name)
        {
            // The one-argument DeleteSubKeyTree throws ArgumentException when the key is absent,
            // so this call needs an installed snap-in.
            Registry.LocalMachine.DeleteSubKeyTree(SNAP_INS_KEY + @"\" + name);
        }

        public bool IsSnapInInstalled(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SNAP_INS_KEY + @"\" + name))
            {
                // OpenSubKey returns null for a missing key, and a using block over null disposes
                // nothing, so absence simply yields false.
                return key != null;
            }
        }

        public void Dispose()
        {
        }
    }
}
