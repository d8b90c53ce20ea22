// Stands in for Microsoft.SharePoint's users, groups, role definitions and role assignments (SPUser, SPGroup, SPRoleDefinition, SPRoleAssignment and their collections), held by the in-memory site collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>What can hold its own role assignments.</summary>
    public interface ISecurableObject
    {
        /// <summary>
        /// Only the assignment and inheritance members are declared here. SharePoint's
        /// ISecurableObject also has permission members such as DoesUserHavePermissions and
        /// EffectiveBasePermissions.
        /// </summary>
        SPRoleAssignmentCollection RoleAssignments { get; }
        bool HasUniqueRoleAssignments { get; }
        void BreakRoleInheritance(bool copyRoleAssignments);
        void ResetRoleInheritance();
    }

    public abstract class SPMember
    {
        public abstract int ID { get; }
    }

    /// <summary>A user or group of a site collection.</summary>
    public abstract class SPPrincipal : SPMember
    {
        internal readonly SPSiteStore Site;
        private readonly int _id;

        internal SPPrincipal(SPSiteStore site, int id, string name) { Site = site; _id = id; Name = name; }

        public override int ID { get { return _id; } }
        public string Name { get; set; }
        public string LoginName { get; protected set; }
        public SPWeb ParentWeb { get { return Site.RootWeb; } }
        public SPRoleCollection Roles { get { return new SPRoleCollection(ParentWeb.RoleAssignments.Cast<SPRoleAssignment>().Where(a => a.Member.ID == ID).SelectMany(a => a.RoleDefinitionBindings.Items)); } }
        public virtual void Update() { SPFarmStore.Changed(); }
        public override string ToString() { return Name; }
    }

    public class SPUser : SPPrincipal
    {
        internal SPUser(SPSiteStore site, int id, string loginName, string name, string email) : base(site, id, name)
        {
            LoginName = loginName; Email = email;
        }

        public string Email { get; set; }
        public string Notes { get; set; }
        public bool IsSiteAdmin { get; set; }
        public SPRegionalSettings RegionalSettings { get; set; }
        public SPUserToken UserToken { get { return new SPUserToken(LoginName); } }
        public SPGroupCollection Groups { get { return new SPGroupCollection(ParentWeb, Site.Principals.OfType<SPGroup>().Where(g => g.Members.Contains(this))); } }
        public SPAlertCollection Alerts { get { return new SPAlertCollection(ParentWeb, Site.AllWebs.SelectMany(w => w.Alerts.Items).Where(a => a.User == this)); } }
    }

    /// <summary>A SharePoint group: a name, an owner and users.</summary>
    public class SPGroup : SPPrincipal
    {
        internal readonly List<SPUser> Members = new List<SPUser>();

        internal SPGroup(SPSiteStore site, int id, string name) : base(site, id, name) { LoginName = name; }

        public string Description { get; set; }
        public SPMember Owner { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; } = true;
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool AutoAcceptRequestToJoinLeave { get; set; }
        public string RequestToJoinLeaveEmailSetting { get; set; }
        /// <summary>
        /// This is always an empty string in this stub, whereas SharePoint returns the address of
        /// the distribution group linked to the group when one is set.
        /// </summary>
        public string DistributionGroupEmail { get { return ""; } }
        public SPUserCollection Users { get { return new SPUserCollection(ParentWeb, Members, this); } }

        public void AddUser(SPUser user) { if (!Members.Contains(user)) Members.Add(user); }
        /// <summary>
        /// The notes argument is ignored here, whereas SharePoint stores it with the user it adds.
        /// </summary>
        public void AddUser(string loginName, string email, string name, string notes) { AddUser(Site.EnsureUser(loginName, name, email)); }
        public void RemoveUser(SPUser user) { Members.Remove(user); }
    }

    /// <summary>Users of a site, web or group.</summary>
    public class SPUserCollection : SPStubCollection<SPUser>
    {
        private readonly SPWeb _web;
        private readonly SPGroup _group;

        internal SPUserCollection(SPWeb web, IEnumerable<SPUser> users, SPGroup group = null) { _web = web; _group = group; Items.AddRange(users); }

        public SPUser this[string loginName]
        {
            get
            {
                SPUser u = Items.FirstOrDefault(x => string.Equals(x.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (u == null) throw new SPException("User cannot be found.");
                return u;
            }
        }

        public SPUser GetByID(int id)
        {
            SPUser u = Items.FirstOrDefault(x => x.ID == id);
            if (u == null) throw new SPException("User cannot be found.");
            return u;
        }

        public SPUserCollection GetCollection(string[] loginNames)
        {
            return new SPUserCollection(_web, Items.Where(u => loginNames.Contains(u.LoginName, StringComparer.OrdinalIgnoreCase)), _group);
        }


        /// <summary>Adds the user to the site (and to the group or web the collection belongs to).</summary>
        public void Add(string loginName, string email, string name, string notes)
        {
            SPUser user = _web.S.Site.EnsureUser(loginName, name, email);
            user.Notes = notes;
            if (_group != null) _group.AddUser(user);
            else if (!_web.S.WebUsers.Contains(user)) _web.S.WebUsers.Add(user);
            if (!Items.Contains(user)) Items.Add(user);
        }

        public void Remove(string loginName)
        {
            SPUser user = Items.FirstOrDefault(x => string.Equals(x.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
            if (user == null) return;
            Items.Remove(user);
            if (_group != null) _group.RemoveUser(user);
            else { _web.S.WebUsers.Remove(user); _web.S.Site.Principals.Remove(user); }
        }

        public void Remove(int index) { Remove(Items[index].LoginName); }
        public void RemoveByID(int id) { SPUser u = GetByID(id); Remove(u.LoginName); }
    }

    /// <summary>Groups of a site or web.</summary>
    public class SPGroupCollection : SPStubCollection<SPGroup>
    {
        private readonly SPWeb _web;
        internal SPGroupCollection(SPWeb web, IEnumerable<SPGroup> groups) { _web = web; Items.AddRange(groups); }

        public SPGroup this[string name]
        {
            get
            {
                SPGroup g = Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (g == null) throw new SPException("Group cannot be found.");
                return g;
            }
        }

        public SPGroup GetByID(int id)
        {
            SPGroup g = Items.FirstOrDefault(x => x.ID == id);
            if (g == null) throw new SPException("Group cannot be found.");
            return g;
        }


        /// <summary>Adds a group to the site.</summary>
        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            SPSiteStore site = _web.S.Site;
            if (site.Principals.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("The specified name is already in use.");
            SPGroup g = new SPGroup(site, site.NextPrincipalId++, name) { Owner = owner, Description = description };
            if (defaultUser != null) g.AddUser(defaultUser);
            site.Principals.Add(g);
            Items.Add(g);
            SPFarmStore.Changed();
        }

        public void Remove(string name)
        {
            SPGroup g = _web.S.Site.Principals.OfType<SPGroup>().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (g == null) return;
            _web.S.Site.Principals.Remove(g);
            Items.Remove(g);
        }

        public void Remove(int index) { Remove(Items[index].Name); }
        public void RemoveByID(int id) { SPGroup g = GetByID(id); Remove(g.Name); }
    }

    /// <summary>A permission level.</summary>
    public class SPRoleDefinition
    {
        public SPRoleDefinition() { Id = 0; }

        internal SPRoleDefinition(int id, string name, SPRoleType type, SPBasePermissions permissions, int order)
        {
            Id = id; Name = name; Type = type; BasePermissions = permissions; Order = order; Description = name;
        }

        public int Id { get; internal set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public SPRoleType Type { get; internal set; }
        public SPBasePermissions BasePermissions { get; set; }
        public bool Hidden { get; internal set; }
        internal SPRoleDefinitionCollection Owner { get; set; }
        public SPWeb ParentWeb { get { return Owner == null ? null : Owner.Web; } }
        public void Update() { SPFarmStore.Changed(); }
        public override string ToString() { return Name; }
    }

    /// <summary>The permission levels of a web.</summary>
    public class SPRoleDefinitionCollection : SPStubCollection<SPRoleDefinition>
    {
        private readonly SPWeb _web;
        private int _nextId = 1073741930;

        internal SPRoleDefinitionCollection(SPWeb web) { _web = web; }

        internal SPWeb Web { get { return _web; } }

        internal static SPRoleDefinitionCollection Defaults(SPWeb web)
        {
            SPRoleDefinitionCollection c = new SPRoleDefinitionCollection(web);
            // These levels carry only a few rights each. SharePoint's built-in levels of the same
            // names hold more, for example Read there also includes viewing versions, creating
            // alerts and browsing user information.
            c.Put(new SPRoleDefinition(1073741829, "Full Control", SPRoleType.Administrator, SPBasePermissions.FullMask, 1));
            c.Put(new SPRoleDefinition(1073741828, "Design", SPRoleType.WebDesigner, SPBasePermissions.FullMask & ~SPBasePermissions.ManagePermissions, 32));
            c.Put(new SPRoleDefinition(1073741830, "Edit", SPRoleType.Editor, SPBasePermissions.ManageLists | SPBasePermissions.EditListItems | SPBasePermissions.AddListItems | SPBasePermissions.DeleteListItems | SPBasePermissions.ViewListItems | SPBasePermissions.Open | SPBasePermissions.ViewPages, 48));
            c.Put(new SPRoleDefinition(1073741827, "Contribute", SPRoleType.Contributor, SPBasePermissions.EditListItems | SPBasePermissions.AddListItems | SPBasePermissions.DeleteListItems | SPBasePermissions.ViewListItems | SPBasePermissions.Open | SPBasePermissions.ViewPages, 64));
            c.Put(new SPRoleDefinition(1073741826, "Read", SPRoleType.Reader, SPBasePermissions.ViewListItems | SPBasePermissions.Open | SPBasePermissions.ViewPages, 128));
            c.Put(new SPRoleDefinition(1073741825, "Limited Access", SPRoleType.Guest, SPBasePermissions.Open, 160) { Hidden = true });
            return c;
        }

        private void Put(SPRoleDefinition d) { d.Owner = this; Items.Add(d); }

        internal void CopyFrom(SPRoleDefinitionCollection other)
        {
            foreach (SPRoleDefinition d in other.Items)
                Put(new SPRoleDefinition(d.Id, d.Name, d.Type, d.BasePermissions, d.Order) { Description = d.Description, Hidden = d.Hidden });
        }

        public SPRoleDefinition this[string name]
        {
            get
            {
                SPRoleDefinition d = Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (d == null) throw new SPException("Permission level cannot be found.");
                return d;
            }
        }

        public SPRoleDefinition GetById(int id)
        {
            SPRoleDefinition d = Items.FirstOrDefault(x => x.Id == id);
            if (d == null) throw new SPException("Permission level cannot be found.");
            return d;
        }

        public SPRoleDefinition GetByType(SPRoleType roleType)
        {
            SPRoleDefinition d = Items.FirstOrDefault(x => x.Type == roleType);
            if (d == null) throw new SPException("Permission level cannot be found.");
            return d;
        }

        /// <summary>Adds a permission level to a web that has its own.</summary>
        public void Add(SPRoleDefinition role)
        {
            if (!_web.HasUniqueRoleDefinitions) throw new SPException("This operation is not allowed on an object that inherits permissions.");
            if (Items.Any(x => string.Equals(x.Name, role.Name, StringComparison.OrdinalIgnoreCase))) throw new SPException("The permission level \"" + role.Name + "\" already exists.");
            role.Id = _nextId++;
            Put(role);
        }

        public void Delete(string name) { Items.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public void Delete(int id) { Items.RemoveAll(x => x.Id == id); }

        /// <summary>Gives the web its own permission levels.</summary>
        public void BreakInheritance(bool copyRoleDefinitions, bool keepRoleAssignments)
        {
            _web.RoleDefinitionsBreakInheritance(copyRoleDefinitions, keepRoleAssignments);
        }
    }

    /// <summary>The permission levels bound in one role assignment.</summary>
    public class SPRoleDefinitionBindingCollection : SPStubCollection<SPRoleDefinition>
    {
        public void Add(SPRoleDefinition roleDefinition) { if (!Items.Any(d => d.Id == roleDefinition.Id)) Items.Add(roleDefinition); }
        public void Remove(SPRoleDefinition roleDefinition) { Items.RemoveAll(d => d.Id == roleDefinition.Id); }
        public void Remove(int index) { Items.RemoveAt(index); }
        public void RemoveAll() { Items.Clear(); }
        public bool Contains(SPRoleDefinition roleDefinition) { return Items.Any(d => d.Id == roleDefinition.Id); }
    }

    /// <summary>A principal with the permission levels it has on an object.</summary>
    public class SPRoleAssignment
    {
        public SPRoleAssignment(SPPrincipal principal) { Member = principal; RoleDefinitionBindings = new SPRoleDefinitionBindingCollection(); }

        public SPRoleAssignment(string loginName, string email, string name, string notes)
        {
            LoginName = loginName; Email = email; DisplayName = name; Notes = notes;
            RoleDefinitionBindings = new SPRoleDefinitionBindingCollection();
        }

        internal string LoginName { get; private set; }
        internal string Email { get; private set; }
        internal string DisplayName { get; private set; }
        internal string Notes { get; private set; }
        public SPPrincipal Member { get; internal set; }
        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; private set; }
        public ISecurableObject Parent { get; internal set; }
        public void Update() { SPFarmStore.Changed(); }
        public void Import(SPRoleAssignment roleAssignment) { foreach (SPRoleDefinition d in roleAssignment.RoleDefinitionBindings.Items) RoleDefinitionBindings.Add(d); }
    }

    /// <summary>The role assignments of a web, list or item.</summary>
    public class SPRoleAssignmentCollection : SPStubCollection<SPRoleAssignment>
    {
        private readonly SPWeb _web;
        internal SPRoleAssignmentCollection(SPWeb web) { _web = web; }

        internal void CopyFrom(SPRoleAssignmentCollection other)
        {
            foreach (SPRoleAssignment a in other.Items)
            {
                SPRoleAssignment c = new SPRoleAssignment(a.Member);
                foreach (SPRoleDefinition d in a.RoleDefinitionBindings.Items) c.RoleDefinitionBindings.Add(d);
                Items.Add(c);
            }
        }

        public SPRoleAssignment GetAssignmentByPrincipal(SPPrincipal principal)
        {
            SPRoleAssignment a = Items.FirstOrDefault(x => x.Member.ID == principal.ID);
            if (a == null) throw new ArgumentException("Value does not fall within the expected range.");
            return a;
        }

        /// <summary>Adds (or merges) the assignment; a login-name assignment makes its user in the site.</summary>
        public void Add(SPRoleAssignment roleAssignment)
        {
            if (roleAssignment.Member == null)
                roleAssignment.Member = _web.S.Site.EnsureUser(roleAssignment.LoginName, roleAssignment.DisplayName, roleAssignment.Email);
            SPRoleAssignment existing = Items.FirstOrDefault(x => x.Member.ID == roleAssignment.Member.ID);
            if (existing != null) { existing.Import(roleAssignment); SPFarmStore.Changed(); return; }
            Items.Add(roleAssignment);
            SPFarmStore.Changed();
        }

        public void Add(SPPrincipal principal) { Add(new SPRoleAssignment(principal)); }

        public void Remove(SPPrincipal principal) { Items.RemoveAll(x => x.Member.ID == principal.ID); }
        public void Remove(int index) { Items.RemoveAt(index); }
    }

    /// <summary>Older (WSS 2) roles: the permission levels under their former name.</summary>
    public class SPRole
    {
        internal SPRole(SPRoleDefinition definition) { Definition = definition; }
        internal SPRoleDefinition Definition { get; private set; }
        public int ID { get { return Definition.Id; } }
        public string Name { get { return Definition.Name; } }
        public string Description { get { return Definition.Description; } }

        /// <summary>The users assigned this role in the web.</summary>
        public SPUserCollection Users
        {
            get
            {
                SPWeb web = Definition.ParentWeb;
                return new SPUserCollection(web, web.RoleAssignments.Cast<SPRoleAssignment>().Where(a => a.RoleDefinitionBindings.Contains(Definition)).Select(a => a.Member).OfType<SPUser>());
            }
        }
    }

    /// <summary>
    /// Only the empty and full masks and the four list-item rights are defined. SharePoint's
    /// SPRights also has rights for lists, webs and personal views, such as ManageLists.
    /// </summary>
    [Flags]
    public enum SPRights : long { EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 4, DeleteListItems = 8, FullMask = -1 }

    public class SPRoleCollection : SPStubCollection<SPRole>
    {
        internal SPRoleCollection(SPRoleDefinitionCollection definitions) : this(definitions.Items) { }
        internal SPRoleCollection(IEnumerable<SPRoleDefinition> definitions) { Items.AddRange(definitions.Select(d => new SPRole(d))); }
        public SPRole this[string name] { get { return Items.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)); } }

        public SPRole GetSpecialRole(SPRoleType roleType)
        {
            SPRole role = Items.FirstOrDefault(r => r.Definition.Type == roleType);
            if (role == null) throw new SPException("Permission level cannot be found.");
            return role;
        }
    }
}
