/*
 * Installs, reconfigures and removes Windows services by calling the Service Control Manager
 * directly through advapi32 P/Invoke, with ServiceController used for stopping and starting.
 * InstallService first opens the manager and tries to open the named service. If the service
 * exists, it stops it, replaces its logon account and password, and may start it again. If the
 * service does not exist, it creates an auto-start own-process service, attaches a
 * restart-on-failure policy and may start it. Either way, a non-empty description is written
 * afterwards by setServiceDescription on its own pair of handles. UnInstallService stops two known
 * services by name before deleting.
 */
using System;
using System.Runtime.InteropServices;
using System.Configuration.Install;
using System.ServiceProcess;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Common;

namespace Lorvevex.InstallationWizard
{
    class ReplicatorServiceInstaller : ServiceInstaller
    {

        #region Constants

        /// <summary>
        /// ORed into SC_MANAGER_ALL_ACCESS and SERVICE_ALL_ACCESS so that those masks also carry
        /// the standard rights such as delete and read control.
        /// </summary>
        private const int STANDARD_RIGHTS_REQUIRED  = 0xF0000;
        private const int SC_MANAGER_CREATE_SERVICE = 0x0002;
        /// <summary>
        /// These three are passed straight to CreateService in InstallService, making a new service
        /// run in its own process, start automatically at boot and use normal error handling.
        /// </summary>
        private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const int SERVICE_ERROR_NORMAL      = 0x00000001;
        private const int SERVICE_AUTO_START        = 0x00000002; 
        /// <summary>
        /// Passed to ChangeServiceConfig for the service type, start type and error control fields,
        /// so that an existing service keeps those settings while only its account changes.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        /// <summary>
        /// Stored in SC_ACTION.Type, so each failure-action entry built in InstallService restarts
        /// the service.
        /// </summary>
        private const uint SC_ACTION_RESTART = 0x00000001;

        #endregion

        #region Enumerations

        /// <summary>
        /// Access Rights for the Service Control Manager (SCA's)
        /// </summary>
        public enum ServiceControlManagerType
        {
            /// <summary>
            /// Required to connect to the Service Control Manager.
            /// </summary>
            SC_MANAGER_CONNECT = 0x00001,

            /// <summary>
            /// Required to call the CreateService function to create a service object and add it to the database.
            /// </summary>
            SC_MANAGER_CREATE_SERVICE = 0x00002,

            /// <summary>
            /// Required to call the EnumServicesStatus or EnumServicesStatusEx function to list the services that are in the database.
            /// </summary>
            SC_MANAGER_ENUMERATE_SERVICE = 0x00004,

            /// <summary>
            /// Required to call the LockServiceDatabase function to acquire a lock on the database.
            /// </summary>
            SC_MANAGER_LOCK = 0x00008,

            /// <summary>
            /// Required to call the QueryServiceLockStatus function to retrieve the lock status information for the database.
            /// </summary>
            SC_MANAGER_QUERY_LOCK_STATUS = 0x00010,

            /// <summary>
            /// Required to call the NotifyBootConfigStatus function.
            /// </summary>
            SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020,

            /// <summary>
            /// Includes STANDARD_RIGHTS_REQUIRED, in addition to all access rights in this table.
            /// </summary>
            SC_MANAGER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED |
                SC_MANAGER_CONNECT |
                SC_MANAGER_CREATE_SERVICE |
                SC_MANAGER_ENUMERATE_SERVICE |
                SC_MANAGER_LOCK |
                SC_MANAGER_QUERY_LOCK_STATUS |
                SC_MANAGER_MODIFY_BOOT_CONFIG)
        };

        /// <summary>
        /// Access rights for a service.
        /// </summary>
        public enum ACCESS_TYPE : int
        {
            /// <summary>
            /// Required to query the service configuration.
            /// </summary>
            SERVICE_QUERY_CONFIG = 0x1,

            /// <summary>
            /// Required to change the service configuration. Because this grants the caller the right to change the executable file that the system runs, it should be granted only to administrators.
            /// </summary>
            SERVICE_CHANGE_CONFIG = 0x2,

            /// <summary>
            /// Required to ask the service for its current status. This is useful for monitoring tools.
            /// </summary>
            SERVICE_QUERY_STATUS = 0x4,

            /// <summary>
            /// Required to enumerate the services dependent on the service.
            /// </summary>
            SERVICE_ENUMERATE_DEPENDENTS = 0x8,

            /// <summary>
            /// Required to start the service.
            /// </summary>
            SERVICE_START = 0x10,

            /// <summary>
            /// Required to stop the service.
            /// </summary>
            SERVICE_STOP = 0x20,

            /// <summary>
            /// Required to pause or continue the service.
            /// </summary>
            SERVICE_PAUSE_CONTINUE = 0x40,

            /// <summary>
            /// Required to ask the service to report its status immediately.
            /// </summary>
            SERVICE_INTERROGATE = 0x80,

            /// <summary>
            /// Required to specify a user-defined control code.
            /// </summary>
            SERVICE_USER_DEFINED_CONTROL = 0x100,

            /// <summary>
            /// Includes STANDARD_RIGHTS_REQUIRED in addition to all access rights in this table.
            /// </summary>
            SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED |
                SERVICE_QUERY_CONFIG |
                SERVICE_CHANGE_CONFIG |
                SERVICE_QUERY_STATUS |
                SERVICE_ENUMERATE_DEPENDENTS |
                SERVICE_START |
                SERVICE_STOP |
                SERVICE_PAUSE_CONTINUE |
                SERVICE_INTERROGATE |
                SERVICE_USER_DEFINED_CONTROL),

            /// <summary>
            /// Change-config, start and stop combined, 0x2 | 0x10 | 0x20 = 0x32; InstallService
            /// passes this mask when opening the Service Control Manager.
            /// </summary>
            SERVICE_MY_RIGHTS = SERVICE_CHANGE_CONFIG | SERVICE_START | SERVICE_STOP
        }

        /// <summary>
        /// Values for the dwInfoLevel argument of ChangeServiceConfig2; setServiceDescription
        /// passes the literal 1 in place of SERVICE_CONFIG_DESCRIPTION.
        /// </summary>
        public enum InfoLevel
        {
            SERVICE_CONFIG_DESCRIPTION = 1,
            SERVICE_CONFIG_FAILURE_ACTIONS = 2
        }

        #endregion

        #region Structs

        /// <summary>
        /// Passed by reference to ChangeServiceDescription; the Unicode charset and LPWStr
        /// marshalling match that import's wide-character entry point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SERVICE_DESCRIPTION
        {

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDescription;

        }
        /// <summary>
        /// Copied into unmanaged memory with Marshal.StructureToPtr and handed to
        /// ChangeServiceConfig2 as a raw pointer; field order must stay as declared because it is
        /// the native layout. The strings marshal as ANSI, which agrees with the default ANSI
        /// charset of the ChangeServiceConfig2 import.
        /// </summary>
        struct SERVICE_FAILURE_ACTIONS
        {

            [MarshalAs(UnmanagedType.U4)]
            public uint dwResetPeriod;

            [MarshalAs(UnmanagedType.LPStr)]
            public string lpRebootMsg;

            [MarshalAs(UnmanagedType.LPStr)]
            public string lpCommand;

            [MarshalAs(UnmanagedType.U4)]
            public uint cActions;

            /// <summary>
            /// Points at an unmanaged array of cActions SC_ACTION entries, which InstallService
            /// allocates and fills before this struct is marshalled.
            /// </summary>
            public IntPtr lpsaActions;

        }
        /// <summary>
        /// Two 4-byte fields, 8 bytes per entry; Delay is in milliseconds.
        /// </summary>
        struct SC_ACTION
        {

            [MarshalAs(UnmanagedType.U4)]
            public uint Type;

            [MarshalAs(UnmanagedType.U4)]
            public uint Delay;

        }

        #endregion

        #region Win32 Definitions

        /// <summary>
        /// Used only on an existing service to swap its logon account and password; null strings
        /// leave the other settings unchanged.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ChangeServiceConfig(
            IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            uint lpdwTagId,
            string lpDependencies,
            string lpServiceStartName,
            string lpPassword,
            string lpDisplayName);

        /// <summary>
        /// Null machine and database names select the default service database on the local
        /// machine; failure yields a zero handle, which callers test.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager")]
        public static extern IntPtr OpenSCManager(
            string lpMachineName, 
            string lpSCDB, 
            int scParameter);

        /// <summary>
        /// Raw-pointer form used for failure actions, where the caller has already built the native
        /// block by hand.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2")]
        public static extern bool ChangeServiceConfig2(
            IntPtr hService,
            int dwInfoLevel,
            IntPtr lpInfo);

        /// <summary>
        /// The same native function under a second name, taking the description struct by reference
        /// so the marshaller builds the native copy.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfig2")]
        private static extern bool ChangeServiceDescription(
             IntPtr hService,
             int dwInfoLevel,
             [MarshalAs(UnmanagedType.Struct)] ref SERVICE_DESCRIPTION lpInfo);

        /// <summary>
        /// Returns a zero handle on failure, which InstallService logs together with the error
        /// code.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateService")]
        public static extern IntPtr CreateService(
            IntPtr SC_HANDLE, 
            string lpSvcName, 
            string lpDisplayName,
            int dwDesiredAccess, 
            int dwServiceType, 
            int dwStartType, 
            int dwErrorControl,
            string lpPathName, 
            string lpLoadOrderGroup, 
            int lpdwTagId,
            string lpDependencies, 
            string lpServiceStartName, 
            string lpPassword);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
        public static extern void CloseServiceHandle(
            IntPtr SCHANDLE);

        /// <summary>
        /// Returns zero on failure; the argument string is null with a count of zero, so the
        /// service starts with no arguments.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "StartService")]
        public static extern int StartService(
            IntPtr SVHANDLE, 
            int dwNumServiceArgs, 
            string lpServiceArgVectors);

        /// <summary>
        /// The third parameter is the desired access mask for the service handle, not an argument
        /// count.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(
            IntPtr SCHANDLE, 
            string lpSvcName, 
            int dwNumServiceArgs);

        /// <summary>
        /// Returns nonzero on success; UnInstallService opens the handle with DELETE access before
        /// calling it.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int DeleteService(
            IntPtr SVHANDLE);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        #endregion

        #region Member Functions

        /// <summary>
        /// Opens fresh manager and service handles with full access, writes the description, and
        /// closes both in finally. Any exception is swallowed, and the result of
        /// ChangeServiceDescription is not checked, so a description that was not written goes
        /// unreported.
        /// </summary>
        private void setServiceDescription(string ServiceName, string ServiceDescription)
        {
            IntPtr schSCManager = IntPtr.Zero;
            IntPtr svcHandle = IntPtr.Zero;

            try
            {
                schSCManager = OpenSCManager(null, null, (int)ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);
                svcHandle = OpenService(schSCManager,ServiceName, (int)ACCESS_TYPE.SERVICE_ALL_ACCESS);
        
                SERVICE_DESCRIPTION configDesc = new SERVICE_DESCRIPTION();
                configDesc.lpDescription = ServiceDescription;
                ChangeServiceDescription(svcHandle, 1, ref configDesc);  
            
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                if (svcHandle != IntPtr.Zero)
                {
                    CloseServiceHandle(svcHandle);
                }
                if (schSCManager != IntPtr.Zero)
                {
                    CloseServiceHandle(schSCManager);
                }
            }
        }

        

        /// <summary>
        /// Returns false only when starting an existing service throws; creation and start errors
        /// on a new service are logged to the event log without changing the result, and allocation
        /// failures are rethrown to the caller.
        /// </summary>
        public bool InstallService(string svcPath, string svcName, string svcDispName, string ServiceDescription, string username, string password, string DependsOn, bool startServices)
        {
            bool success = true;

            IntPtr scActions = new IntPtr(0);
            IntPtr scMan = new IntPtr(0);
            IntPtr svcHandle = new IntPtr(0);

            try
            {
                scMan = OpenSCManager(null, null, (int)ACCESS_TYPE.SERVICE_MY_RIGHTS);

                // When the manager cannot be opened, the method does nothing and still returns
                // true.
                if (scMan.ToInt64() != 0)
                {

                    // Cleanly handle re-installation of an existing service.

                    svcHandle = OpenService(scMan, svcName, (int)ACCESS_TYPE.SERVICE_CHANGE_CONFIG |
                             (int)ACCESS_TYPE.SERVICE_START);

                    // A nonzero handle means the service already exists, so it is reconfigured
                    // rather than created.
                    if (svcHandle.ToInt64() != 0)
                    {
                         ServiceController sc = new ServiceController();
                         sc.ServiceName = svcName;
                         // Stops a service that is not already stopped and waits for the Stopped
                         // state, so the new account takes effect on the next start; stop errors
                         // are ignored.
                         if (sc.Status != ServiceControllerStatus.Stopped)
                         {
                             try
                             {
                                 sc.Stop();
                                 sc.WaitForStatus(ServiceControllerStatus.Stopped);
                                 sc.Refresh();
                             }
                             catch { }
                         }
                         
                        // The three SERVICE_NO_CHANGE values and the null strings keep the binary
                        // path, group, dependencies and display name; only username and password
                        // are replaced. The restart below runs only when this call succeeds and
                        // startServices is true.
                        if (ChangeServiceConfig(svcHandle,
                            SERVICE_NO_CHANGE,
                            SERVICE_NO_CHANGE,
                            SERVICE_NO_CHANGE,
                            null,
                            null,
                            0,
                            null,
                            username,
                            password,
                            null) && startServices)
                        {
                            // A start failure is logged with the display name and turns the
                            // overall result to false.
                            if (sc.Status != ServiceControllerStatus.Running && startServices)
                            {
                                try
                                {
                                    sc.Start();
                                    sc.Refresh();
                                }
                                catch (Exception ex)
                                {
                                    EventLogHelper logger = new EventLogHelper();
                                    logger.LogError(svcDispName + " failed to start.  Exception:" + ex.Message);
                                    success = false;
                                }
                            }

                            Lorvevex.Replicator.Replicator rep = new Lorvevex.Replicator.Replicator();
                            if (!startServices && rep.ReplicatorConnection.ReplicatorConfigDatabaseExists && username != null)
                            {
                                Impersonator imp = new Impersonator(username, password);

                                try
                                {
                                    imp.ImpersonateUser();

                                    ReplicationEngine.UpgradeDatabases(rep, ReplicationEngine.CurrentEngine, true, false);
                                }
                                finally
                                {
                                    imp.RevertToPreviousIdentity();
                                }
                            }
                        }
                    }
                    else
                    {
                        EventLogHelper logger = new EventLogHelper();
                        // The new service is created auto-start in its own process, with DependsOn
                        // passed as its dependency list and username and password as its logon
                        // account.
                        svcHandle = CreateService(scMan, svcName, svcDispName,
                           (int)ACCESS_TYPE.SERVICE_ALL_ACCESS
                            , SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, svcPath, null, 0,
                           DependsOn, username, password);

                        if (svcHandle.ToInt64() == 0)
                        {
                            logger.LogError("Error creating service: " + GetLastError().ToString());
                        }
                        else
                        {
                            #region Set Service Failure Actions
                            // One restart action with a delay of TimeSpan.FromMinutes(1), which is
                            // 60000 milliseconds.
                            SC_ACTION scAction = new SC_ACTION();
                            scAction.Type = SC_ACTION_RESTART;
                            scAction.Delay = (uint)TimeSpan.FromMinutes(1).TotalMilliseconds;

                            // Room for two SC_ACTION entries, 2 * 8 = 16 bytes, both filled with
                            // the same restart action so the first and second failures each
                            // restart the service after one minute.
                            scActions = Marshal.AllocHGlobal(Marshal.SizeOf(scAction) * 2);
                            if (scActions == IntPtr.Zero)
                            {
                                throw new Exception(
                                    string.Format(
                                        "Unable to allocate memory for service action, error was: 0x{0:X}",
                                        System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
                            }
                            Marshal.StructureToPtr(scAction, scActions, false);

                            // The second entry starts one struct size, 8 bytes, past the first.
                            IntPtr ptr = new IntPtr(scActions.ToInt64() + Marshal.SizeOf(scAction));
                            Marshal.StructureToPtr(scAction, ptr, false);

                            SERVICE_FAILURE_ACTIONS FailureActions = new SERVICE_FAILURE_ACTIONS();
                            // A reset period of zero and empty reboot message and command strings;
                            // only the restart actions configure behaviour.
                            FailureActions.dwResetPeriod = 0;
                            FailureActions.lpRebootMsg = "";
                            FailureActions.lpCommand = "";
                            // Must equal the number of entries written into scActions, here two.
                            FailureActions.cActions = 2;
                            FailureActions.lpsaActions = scActions;

                            IntPtr actions = Marshal.AllocHGlobal(Marshal.SizeOf(FailureActions));
                            if (actions == IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(scActions);

                                throw new Exception(
                                    string.Format(
                                        "Unable to allocate memory, error was: 0x{0:X}",
                                        System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
                            }
                            // The marshalled block holds the scActions pointer, so scActions must
                            // stay allocated until ChangeServiceConfig2 has returned.
                            Marshal.StructureToPtr(FailureActions, actions, false);

                            // Set service failure actions
                            if (!ChangeServiceConfig2(svcHandle, (int)InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, actions))
                            {
                                Marshal.FreeHGlobal(actions);
                                Marshal.FreeHGlobal(scActions);
                            }
                            #endregion

                            Lorvevex.Replicator.Replicator rep = new Lorvevex.Replicator.Replicator();
                            if (startServices)
                            {
                                // A zero result is logged with the last error code; the method's
                                // return value is not affected.
                                int result = StartService(svcHandle, 0, null);
                                if (result == 0)
                                {
                                    logger.LogError("Error starting service: " + GetLastError().ToString());
                                }
                            }

                        }
                    }

                    //Add the service description at the services.msc level for the service
                    if (!string.IsNullOrEmpty(ServiceDescription))
                    {
                        // Runs after either the reconfigure or the create path; it uses its own
                        // handles, so it does not depend on svcHandle's access rights.
                        setServiceDescription(svcName, ServiceDescription);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Both handles are closed here whether the method returns normally or rethrows.
                if (scMan != IntPtr.Zero)
                {
                    CloseServiceHandle(scMan);
                }
                if (svcHandle != IntPtr.Zero)
                {
                    CloseServiceHandle(svcHandle);
                }
            }
            return success;
        }

        /// <summary>
        /// Returns true only when the manager and service open and DeleteService succeeds. Only the
        /// two named services are stopped first, through ServiceController without waiting for the
        /// Stopped state, and stop errors are ignored; any other name is deleted without a stop
        /// request.
        /// </summary>
        public bool UnInstallService(string svcName)
        {
            // GENERIC_WRITE on the manager handle, 0x40000000, is the access requested for opening
            // the service database before deletion.
            int GENERIC_WRITE = 0x40000000;

            IntPtr sc_handle = OpenSCManager(null, null, GENERIC_WRITE);

            if(svcName == "Brabefen Replicator Transport Service") {
                ServiceController sc = new ServiceController();
                sc.ServiceName = "Brabefen Replicator Transport Service";
                try
                {
                    sc.Stop();
                }
                catch { }
            } else if (svcName == "Brabefen Replicator Service") {
                ServiceController sc = new ServiceController();
                sc.ServiceName = "Brabefen Replicator Service";
                try
                {
                    sc.Stop();
                }
                catch { }
            }

            if (sc_handle.ToInt64() != 0)
            {

                // The standard DELETE right, 0x00010000, which the service handle needs for
                // DeleteService.
                int DELETE = 0x00010000;

                IntPtr svc_handle = OpenService(sc_handle, svcName, DELETE);

                if (svc_handle.ToInt64() != 0)
                {
                    // A nonzero return marks the service for deletion; only this path closes the
                    // manager handle before returning true.
                    int i = DeleteService(svc_handle);
                    if (i != 0)
                    {
                        CloseServiceHandle(sc_handle);
                        return true;
                    }
                }
            }
            return false;
        }


        #endregion
    }
}
