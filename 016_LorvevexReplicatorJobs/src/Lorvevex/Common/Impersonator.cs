/*
 * Logs a Windows account on with a user name, domain and password, or wraps an existing
 * WindowsIdentity, and then switches the current thread's identity to it. The constructors and
 * SetUser store credentials and call Logon, which turns them into the identity kept in
 * _windowsIdentity. ImpersonateUser and ImpersonateAdmin each push an impersonation context onto a
 * stack, and RevertToPreviousIdentity pops and undoes the most recent one. Calls should therefore
 * be paired in last-in, first-out order.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Lorvevex.Common
{
    public class Impersonator : System.IDisposable
    {
        private WindowsIdentity _windowsIdentity;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private extern static bool CloseHandle(IntPtr handle);

        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _domain = string.Empty;

        /// <summary>
        /// Holds WindowsImpersonationContext objects, newest on top, so nested switches unwind in
        /// reverse order.
        /// </summary>
        Stack _previousWindowsIdentity = new Stack();

        /// <summary>
        /// Uses the given Windows identity for impersonation
        /// </summary>
        public Impersonator(WindowsIdentity Identity)
        {
            _windowsIdentity = Identity;
        }

        /// <summary>
        /// Constructor - Simple Version
        /// </summary>
        public Impersonator(string username, string domain, string password)
        {
            _username = username;
            _domain = domain;
            _password = password;
            Logon();
        }

        /// <summary>
        /// Constructor - Includes simple parsing for Windows account names
        /// </summary>
        /// <param name="username">This can be "username", ".\username" or "domain\username" form</param>
        public Impersonator(string username, string password)
        {
            // A name without a domain part is taken as a local account on this machine
            int indexOfSlash = username.IndexOf("\\");
            if (indexOfSlash == -1)
            {
                _domain = System.Environment.MachineName;
                _username = username;
            }
            else
            {
                // For "CORP\jdoe" the slash is at index 4, so the domain is "CORP" and the user is
                // the remaining 4 characters, "jdoe"; ".\jdoe" gives the domain ".".
                _domain = username.Substring(0, indexOfSlash);
                _username = username.Substring(indexOfSlash + 1, username.Length - indexOfSlash - 1);
            }
            _password = password;
            Logon();
        }

        /// <summary>
        /// The identity that ImpersonateUser takes on
        /// </summary>
        public WindowsIdentity WindowsId
        {
            get { return _windowsIdentity; }
        }

        /// <summary>
        /// Replaces all three credentials and logs on at once, so _windowsIdentity now refers to
        /// the new account.
        /// </summary>
        public void SetUser(string username, string domain, string password)
        {
            _username = username;
            _domain = domain;
            _password = password;
            Logon();
        }

        public void Logon()
        {
            IntPtr token = new System.IntPtr(0);
            token = IntPtr.Zero;
            // In the Win32 API, 2 is the interactive logon type and 0 is the default logon
            // provider.
            bool logonSuccessfull = LogonUser(_username, _domain, _password, 2, 0, ref token);

            if (logonSuccessfull == false)
            {
                // This reads the real failure code because the LogonUser import sets SetLastError.
                int error = Marshal.GetLastWin32Error();
                throw new Win32Exception(error);
            }
            // The token handle is closed only after the identity has been built from it.
            _windowsIdentity = new WindowsIdentity(token);
            //Free the tokens.
            CloseHandle(token);
        }

        public void ImpersonateUser()
        {
            // This throws if there is no identity, for example after Dispose.
            _previousWindowsIdentity.Push(_windowsIdentity.Impersonate());
        }

        /// <summary>
        /// Reverts the thread to the process account by impersonating an empty token
        /// </summary>
        public void ImpersonateAdmin()
        {
            IntPtr token = IntPtr.Zero;
            _previousWindowsIdentity.Push(WindowsIdentity.Impersonate(token));
        }

        public void RevertToPreviousIdentity()
        {
            // With an empty stack this does nothing, so an extra revert is ignored.
            if (_previousWindowsIdentity.Count > 0)
            {
                WindowsImpersonationContext item = (WindowsImpersonationContext)_previousWindowsIdentity.Pop();
                if (item != null)
                {
                    item.Undo();
                }
            }
        }

        public void Dispose()
        {
            if (_windowsIdentity != null)
            {
                _windowsIdentity.Dispose();
                _windowsIdentity = null;
            }
        }
    }
}
