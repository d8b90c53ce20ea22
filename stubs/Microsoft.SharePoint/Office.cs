// Stands in for Microsoft.Office.Server (ServerContext, .Audience, .UserProfiles) and Microsoft.Office.Excel.WebUI: audiences and user profiles of a site's web application, held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server
{
    /// <summary>The server context of a site: its web application's audiences and profiles.</summary>
    public class ServerContext
    {
        /// <summary>
        /// Each web application's audiences and profiles live only in this dictionary, keyed by its
        /// Id, for as long as the process runs. The real context reads them from the server's
        /// profile and audience services.
        /// </summary>
        private static readonly Dictionary<Guid, ServerContext> _contexts = new Dictionary<Guid, ServerContext>();

        private ServerContext(SPWebApplication app) { WebApplication = app; }

        internal SPWebApplication WebApplication { get; private set; }
        internal readonly Audience.AudienceCollection Audiences = new Audience.AudienceCollection();
        internal readonly Dictionary<string, UserProfiles.UserProfile> Profiles = new Dictionary<string, UserProfiles.UserProfile>(StringComparer.OrdinalIgnoreCase);

        public static ServerContext GetContext(SPSite site)
        {
            lock (_contexts)
            {
                ServerContext c;
                if (!_contexts.TryGetValue(site.WebApplication.Id, out c)) _contexts[site.WebApplication.Id] = c = new ServerContext(site.WebApplication);
                return c;
            }
        }

        public static ServerContext Default { get { SPWebApplication app = SPWebService.ContentService.WebApplications.Cast<SPWebApplication>().FirstOrDefault(); return app == null || app.Sites.Count == 0 ? null : GetContext(app.Sites[0]); } }
        public static ServerContext Current { get { SPContext c = SPContext.Current; return c == null ? null : GetContext(c.Site); } }
    }
}

namespace Microsoft.Office.Server.Audience
{
    /// <summary>An audience of a web application.</summary>
    public class Audience
    {
        internal Audience(string name) { AudienceName = name; AudienceID = Guid.NewGuid(); }
        public Guid AudienceID { get; private set; }
        public string AudienceName { get; set; }
        public string AudienceDescription { get; set; }
        /// <summary>
        /// Commit does nothing in this stub, because changes already live in memory; in the real
        /// object model it saves the audience's changes to the server.
        /// </summary>
        public void Commit() { }
    }

    /// <summary>The audiences of a web application, by id or name.</summary>
    public class AudienceCollection : IEnumerable
    {
        private readonly List<Audience> _items = new List<Audience>();

        public Audience this[Guid audienceId] { get { Audience a = _items.FirstOrDefault(x => x.AudienceID == audienceId); if (a == null) throw new AudienceException("Audience not found."); return a; } }
        public Audience this[string audienceName] { get { Audience a = _items.FirstOrDefault(x => string.Equals(x.AudienceName, audienceName, StringComparison.OrdinalIgnoreCase)); if (a == null) throw new AudienceException("Audience not found."); return a; } }
        public int Count { get { return _items.Count; } }
        public bool AudienceExist(string audienceName) { return _items.Any(x => string.Equals(x.AudienceName, audienceName, StringComparison.OrdinalIgnoreCase)); }
        public Audience Create(string audienceName, string audienceDescription)
        {
            if (AudienceExist(audienceName)) throw new AudienceDuplicateNameException("An audience named " + audienceName + " already exists.");
            Audience a = new Audience(audienceName) { AudienceDescription = audienceDescription };
            _items.Add(a);
            return a;
        }
        public void Remove(Guid audienceId) { _items.RemoveAll(x => x.AudienceID == audienceId); }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class AudienceException : Exception { public AudienceException(string message) : base(message) { } }
    public class AudienceDuplicateNameException : AudienceException { public AudienceDuplicateNameException(string message) : base(message) { } }

    public class AudienceManager
    {
        private readonly ServerContext _context;
        public AudienceManager(ServerContext context) { _context = context; }
        public AudienceCollection Audiences { get { return _context.Audiences; } }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    /// <summary>A user's profile: a personal site made under the web application's "personal" path.</summary>
    public class UserProfile
    {
        private readonly ServerContext _context;
        internal UserProfile(ServerContext context, string accountName) { _context = context; AccountName = accountName; ID = Guid.NewGuid(); }

        public Guid ID { get; private set; }
        public string AccountName { get; private set; }
        internal string PersonalSiteUrl { get; set; }

        public SPSite PersonalSite { get { return PersonalSiteUrl == null ? null : new SPSite(PersonalSiteUrl); } }

        /// <summary>Makes the user's personal site collection.</summary>
        public void CreatePersonalSite(int lcid)
        {
            if (PersonalSiteUrl != null) return;
            string leaf = AccountName.Replace('\\', '_').Replace(':', '_').Replace('|', '_');
            SPSite site = _context.WebApplication.Sites.Add("/personal/" + leaf, AccountName, "", (uint)lcid, "SPSPERS#0", AccountName, AccountName, "");
            PersonalSiteUrl = site.Url;
        }

        public void CreatePersonalSite() { CreatePersonalSite(1033); }
        /// <summary>
        /// Commit does nothing in this stub, because the profile is already held in memory; in the
        /// real object model it writes the profile's changes back to the profile store.
        /// </summary>
        public void Commit() { }
    }

    /// <summary>The profiles of a server context.</summary>
    public class UserProfileManager
    {
        private readonly ServerContext _context;
        public UserProfileManager(ServerContext context) { _context = context; }

        public bool UserExists(string accountName) { return _context.Profiles.ContainsKey(accountName); }

        public UserProfile GetUserProfile(string accountName)
        {
            UserProfile p;
            if (!_context.Profiles.TryGetValue(accountName, out p)) throw new UserNotFoundException("User Not Found: Could not load profile data from the database.");
            return p;
        }

        public UserProfile CreateUserProfile(string accountName)
        {
            UserProfile p = new UserProfile(_context, accountName);
            _context.Profiles[accountName] = p;
            return p;
        }

        public long Count { get { return _context.Profiles.Count; } }
    }

    public class UserNotFoundException : Exception { public UserNotFoundException(string message) : base(message) { } }
}
