/*
 * Logs a Windows account on with LogonUser, keeps the resulting WindowsIdentity, and switches the
 * current thread into that identity and back again. Callers either pass an existing identity or
 * pass credentials. The credential constructors and SetUser log on at once, so bad credentials
 * throw there. Each ImpersonateUser or ImpersonateAdmin call pushes its impersonation context on a
 * stack. RevertToPreviousIdentity pops and undoes the latest one, so calls must be paired in
 * last-in, first-out order, usually in a finally block.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Lorvevex.Common
{
    /// <summary>
    /// Logs a Windows account on and impersonates it
    /// </summary>
    internal class Impersonator
    {
        #region Constants
        /// <summary>
        /// These are Windows API values: an interactive logon through the default logon provider.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        #endregion

        #region Native Methods
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);
        #endregion

        #region Instance Fields
        private WindowsIdentity _windowsIdentity;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _domain = string.Empty;
        /// <summary>
        /// Holds one WindowsImpersonationContext for each impersonation call still in effect, with
        /// the most recent on top.
        /// </summary>
        private Stack _previousWindowsIdentity = new Stack();
        #endregion

        #region Constructors
        /// <summary>
        /// Uses the given identity as is and does no logon; a null identity fails only when
        /// ImpersonateUser is called.
        /// </summary>
        public Impersonator(WindowsIdentity Identity)
        {
            this._windowsIdentity = Identity;
        }

        public Impersonator(string username, string domain, string password)
        {
            this._username = username;
            this._domain = domain;
            this._password = password;
            Logon();
        }

        /// <summary>
        /// Accepts a user name in the form DOMAIN\user or user (local machine account)
        /// </summary>
        public Impersonator(string username, string password)
        {
            // Only the first backslash splits the name: DOM\a\b gives domain DOM and user a\b.
            // With no backslash, the local machine name becomes the domain.
            int separatorIndex = username.IndexOf("\\");
            if (separatorIndex == -1)
            {
                this._domain = Environment.MachineName;
                this._username = username;
            }
            else
            {
                this._domain = username.Substring(0, separatorIndex);
                this._username = username.Substring(separatorIndex + 1, username.Length - separatorIndex - 1);
            }
            this._password = password;
            Logon();
        }
        #endregion

        #region Public Methods
        public void SetUser(string username, string domain, string password)
        {
            this._username = username;
            this._domain = domain;
            this._password = password;
            Logon();
        }

        public void Logon()
        {
            IntPtr token = IntPtr.Zero;
            // On failure, Marshal.GetLastWin32Error returns the code that SetLastError = true
            // saved from LogonUser, and it is thrown as a Win32Exception.
            if (!LogonUser(this._username, this._domain, this._password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            this._windowsIdentity = new WindowsIdentity(token);
            CloseHandle(token);
        }

        public void ImpersonateUser()
        {
            this._previousWindowsIdentity.Push(this._windowsIdentity.Impersonate());
        }

        public void ImpersonateAdmin()
        {
            IntPtr token = IntPtr.Zero;
            // A zero token makes the thread run as the process's own identity. The context is
            // still pushed, so RevertToPreviousIdentity undoes it like any other.
            this._previousWindowsIdentity.Push(WindowsIdentity.Impersonate(token));
        }

        public void RevertToPreviousIdentity()
        {
            // On an empty stack this does nothing, so an extra call is harmless.
            if (this._previousWindowsIdentity.Count > 0)
            {
                ((WindowsImpersonationContext)this._previousWindowsIdentity.Pop()).Undo();
            }
        }
        #endregion
    }
}
