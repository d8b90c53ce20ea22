/*
 * Wraps WinNT and LDAP directory entries for a Windows user or group so callers can read its SID,
 * resolve a group's account name, find a group's LDAP path and test group membership. Login names
 * of the form DOMAIN\name are split at the backslash. A prefix equal to this machine's name is
 * treated as local, so the WinNT path uses the machine name instead of a domain. DirectoryEntry
 * objects are created on first use and cached in the instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Brabefen.EntityOperations.SOM.Utilities;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Lorvevex.Replicator.Utilities
{
    class ADUser
    {
        #region "Variables"
        private string _domainName;
        private string _serverName;
        private string _userName;
        private DirectoryEntry _userDE;
        #endregion
        #region "Initialization"
        /// <summary>
        /// Splits a login such as DOM\svc into domain DOM and user svc. A login without a
        /// backslash, or whose prefix equals Environment.MachineName exactly (case-sensitive), is
        /// resolved against the local machine. A null login throws at IndexOf.
        /// </summary>
        public ADUser(string LoginName)
        {
            _domainName = "";
            int posn;

            posn = LoginName.IndexOf('\\');

            if (posn > -1)
            {
                string domainName = LoginName.Substring(0, posn);
                if (domainName != Environment.MachineName)
                {
                    _domainName = domainName;
                }
                _serverName = Environment.MachineName;

                _userName = LoginName.Substring(posn + 1, LoginName.Length - posn - 1);
            }
            else
            {
                _serverName = Environment.MachineName;
                _userName = LoginName;
            }


        }
        #endregion

        private string DirectoryEntryPath
        {
            get
            {
                string DEPath = "WinNT://";
                if (_domainName.Length > 0)
                {
                    DEPath += _domainName + "/" + _userName + ",user";
                }
                else
                {
                    DEPath += _serverName + "/" + _userName + ",user";
                }
                return DEPath;
            }
        }

        /// <summary>
        /// Binds the directory entry on first read and reuses it afterwards, returning the
        /// ObjectSID property as its raw byte array.
        /// </summary>
        public byte[] SID
        {
            get
            {
                if (_userDE == null)
                {
                    _userDE = new DirectoryEntry(DirectoryEntryPath);
                }
                return (byte[])_userDE.Properties["ObjectSID"].Value;
            }
        }
    }

    /// <summary>
    /// Uses the same login parsing as ADUser but with the group class in the WinNT path. It adds a
    /// constructor that binds straight to an LDAP-style path, which GetPath uses as its search
    /// root.
    /// </summary>
    class ADGroup
    {
        #region "Variables"
        private string _domainName;
        private string _serverName;
        private string _groupName;

        private DirectoryEntry _groupDE;
        #endregion

        #region "Initialization"
        /// <summary>
        /// Takes the parts as given, so a non-empty domain wins over the server name in
        /// DirectoryEntryPath.
        /// </summary>
        public ADGroup(string DomainName, string ServerName, string GroupName)
        {
            _domainName = DomainName;
            _serverName = ServerName;
            _groupName = GroupName;
        }

        public ADGroup(string LoginName)
        {
            _domainName = "";
            int posn;

            posn = LoginName.IndexOf('\\');

            if (posn > -1)
            {
                string domainName = LoginName.Substring(0, posn);
                if (domainName != Environment.MachineName)
                {
                    _domainName = domainName;
                }
                _serverName = Environment.MachineName;

                _groupName = LoginName.Substring(posn + 1, LoginName.Length - posn - 1);
            }
            else
            {
                _serverName = Environment.MachineName;
                _groupName = LoginName;
            }
        }

        public ADGroup(string protocol, string ldapPath)
        {
            string path = string.Format("{0}{1}", protocol, ldapPath);
            _groupDE = new DirectoryEntry(path);
        }
        #endregion

        private string DirectoryEntryPath
        {
            get
            {
                string DEPath = "WinNT://";
                if (_domainName.Length > 0)
                {
                    DEPath += _domainName + "/" + _groupName + ",group";
                }
                else
                {
                    DEPath += _serverName + "/" + _groupName + ",group";
                }
                return DEPath;
            }
        }

        public byte[] SID
        {
            get
            {
                if (_groupDE == null)
                {
                    _groupDE = new DirectoryEntry(DirectoryEntryPath);
                }
                return (byte[])_groupDE.Properties["ObjectSID"].Value;
            }
        }

        /// <summary>
        /// Reads the SID bytes and translates them to an NT account name in DOMAIN\name form.
        /// Translate throws if the SID cannot be mapped to an account.
        /// </summary>
        public string AccountName
        {
            get
            {
                if (_groupDE == null)
                {
                    _groupDE = new DirectoryEntry(DirectoryEntryPath);
                }

                byte[] sidBytes = SID;
                SecurityIdentifier sobjSID = new SecurityIdentifier(sidBytes, 0);

                return sobjSID.Translate(typeof(NTAccount)).ToString();
            }
        }

        public string GetPath(string userName)
        {
            string path = string.Empty;

            if (!string.IsNullOrEmpty(userName))
            {
                //if there's a \ it's a FQDN - strip it
                string[] pathtokens = userName.Split(new char[] { '\\' });
                // Only the part after the first backslash is kept, so A\B\C searches for B.
                if (pathtokens.Length > 1)
                {
                    userName = pathtokens[1];
                }
                using (DirectorySearcher search = new DirectorySearcher(_groupDE))
                {

                    search.SearchScope = SearchScope.Subtree;

                    search.PropertiesToLoad.Add("cn");

                    search.Filter = string.Format("(&(objectClass=group)(cn={0}))", EscapeLdapFilterValue(userName));

                    SearchResult result = null;
                    try
                    {
                        result = search.FindOne();
                        if (result != null)
                        {
                            path = result.GetDirectoryEntry().Path;
                            int posn = path.ToLower().IndexOf("cn");
                            if (posn >= 0)
                            {
                                path = path.Substring(posn);
                            }
                        }
                    }
                    finally
                    {
                        search.Dispose();
                        if (result != null)
                        {
                            result = null;
                        }

                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP search filters as a backslash plus two
        /// hex digits, so a name like Sales(EU)* becomes Sales\28EU\29\2a and cannot change the
        /// filter's structure.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Lists the group's members through the ADSI members method and binds each one to a
        /// DirectoryEntry. It compares each member's Name to the user's EntityName after
        /// upper-casing both, and returns true on the first match. Any failure is rethrown wrapped
        /// with the AD_PATH_ERR text and the group's WinNT path.
        /// </summary>
        public bool IsUserAMember(ReplicatorUserEntity User)
        {
            try
            {
                if (_groupDE == null)
                {
                    _groupDE = new DirectoryEntry(DirectoryEntryPath);
                }
                foreach (object member in (System.Collections.IEnumerable)_groupDE.Invoke("members", new object[0]))
                {
                    DirectoryEntry dm = new DirectoryEntry(member);
                    if (User.EntityName.ToUpper() == dm.Name.ToUpper())
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ResourceText.GetString("AD_PATH_ERR", DirectoryEntryPath), ex);
            }
            return false;
        }
    }
}
