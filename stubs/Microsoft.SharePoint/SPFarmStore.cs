// Stands in for the farm's configuration and content databases: the in-memory farm is saved to, and loaded from, an XML file in the folder that the "SPStub.FarmFolder" setting (or SPSTUB_FARMFOLDER) names, so the programs of one farm see the same farm; another folder makes another farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;

namespace Microsoft.SharePoint
{
    /// <summary>Saves the farm after each change and loads it when the farm is first used.</summary>
    internal static class SPFarmStore
    {
        private const string FileName = "farm.xml";
        private static bool _loading;
        private static DateTime _stamp;
        internal static bool Loading { get { return _loading; } }
        private static readonly object _sync = new object();

        /// <summary>
        /// With no folder set, Changed, Refresh and Load do nothing, and the farm exists only in
        /// this process's memory; SharePoint instead shares one farm among all its servers through
        /// SQL Server databases.
        /// </summary>
        internal static string Folder { get { return SPStubSettings.Get("FarmFolder", null); } }

        /// <summary>Records that the farm changed: writes it to the folder (when one is set).</summary>
        internal static void Changed()
        {
            // The whole farm is serialized and written again on each change, rather than just the
            // changed object, so the cost of one change grows with the size of the farm.
            if (_loading || Folder == null) return;
            lock (_sync)
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, FileName);
                string temp = path + ".tmp";
                XElement farm = null;
                // Another thread may change the farm while it is read; the read is then made again.
                for (int attempt = 0; farm == null; attempt++)
                {
                    try { farm = Save(SPFarm.Local); }
                    catch (InvalidOperationException) { if (attempt == 4) throw; System.Threading.Thread.Sleep(10); }
                }
                farm.Save(temp);
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                _stamp = File.GetLastWriteTimeUtc(path);
            }
        }

        /// <summary>Loads the farm again when another program of the farm has saved it since.</summary>
        internal static void Refresh()
        {
            string folder = Folder;
            if (folder == null || _loading) return;
            string path = Path.Combine(folder, FileName);
            SPFarm farm = SPFarm.Local;
            lock (_sync)
            {
                // Another program's changes appear here only when Refresh runs and the file is
                // newer than this program's last save or load, while SharePoint readers see
                // committed changes as soon as they read the database. A reload empties these
                // collections and refills them with new objects, so objects taken from the farm
                // before the reload are no longer in its collections.
                if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) <= _stamp) return;
                foreach (SPWebService service in farm.Services.OfType<SPWebService>()) service.WebApplications.Items.Clear();
                foreach (SPService service in farm.Services.Items) service.JobDefinitions.Items.Clear();
                farm.FeatureDefinitions.Items.Clear();
                farm.Solutions.Items.Clear();
                farm.Properties.Clear();
                SPChangeLog.Clear();
                Load(farm);
            }
        }

        /// <summary>Fills a new farm from its folder.</summary>
        internal static void Load(SPFarm farm)
        {
            string folder = Folder;
            if (folder == null) return;
            string path = Path.Combine(folder, FileName);
            if (!File.Exists(path)) return;
            _loading = true;
            try { _stamp = File.GetLastWriteTimeUtc(path); Load(farm, XElement.Load(path)); }
            finally { _loading = false; }
        }

        private static string B(bool b) { return b ? "1" : "0"; }
        private static bool B(XElement e, string name) { return (string)e.Attribute(name) == "1"; }
        private static string S(XElement e, string name) { return (string)e.Attribute(name); }
        private static int I(XElement e, string name) { return int.Parse(S(e, name) ?? "0", CultureInfo.InvariantCulture); }
        private static Guid G(XElement e, string name) { return new Guid(S(e, name)); }

        private static XElement Value(string name, object value)
        {
            XElement e = new XElement("V", new XAttribute("k", name));
            if (value == null) { e.Add(new XAttribute("t", "null")); return e; }
            string t; string v;
            if (value is string) { t = "s"; v = (string)value; }
            else if (value is int) { t = "i"; v = ((int)value).ToString(CultureInfo.InvariantCulture); }
            else if (value is double) { t = "d"; v = ((double)value).ToString("R", CultureInfo.InvariantCulture); }
            else if (value is bool) { t = "b"; v = B((bool)value); }
            else if (value is DateTime) { t = "t"; v = ((DateTime)value).Ticks.ToString(CultureInfo.InvariantCulture) + ";" + (int)((DateTime)value).Kind; }
            else if (value is Guid) { t = "g"; v = value.ToString(); }
            else if (value is SPContentTypeId) { t = "ct"; v = value.ToString(); }
            else if (value is byte[]) { t = "bin"; v = Convert.ToBase64String((byte[])value); }
            else if (value is long) { t = "l"; v = ((long)value).ToString(CultureInfo.InvariantCulture); }
            else { t = "s"; v = Convert.ToString(value, CultureInfo.InvariantCulture); }
            e.Add(new XAttribute("t", t), v);
            return e;
        }

        private static object Value(XElement e)
        {
            string v = e.Value;
            switch (S(e, "t"))
            {
                case "null": return null;
                case "i": return int.Parse(v, CultureInfo.InvariantCulture);
                case "d": return double.Parse(v, CultureInfo.InvariantCulture);
                case "b": return v == "1";
                case "t": string[] p = v.Split(';'); return new DateTime(long.Parse(p[0], CultureInfo.InvariantCulture), (DateTimeKind)int.Parse(p[1], CultureInfo.InvariantCulture));
                case "g": return new Guid(v);
                case "ct": return new SPContentTypeId(v);
                case "bin": return Convert.FromBase64String(v);
                case "l": return long.Parse(v, CultureInfo.InvariantCulture);
                default: return v;
            }
        }

        // ---------------------------------------------------------------- save

        private static XElement Save(SPFarm farm)
        {
            XElement root = new XElement("Farm", new XAttribute("Id", farm.Id));
            foreach (SPFeatureDefinition d in farm.FeatureDefinitions.Items)
                root.Add(new XElement("FeatureDefinition", new XAttribute("Id", d.Id), new XAttribute("Name", d.DisplayName ?? ""), new XAttribute("Scope", d.Scope), new XAttribute("Hidden", B(d.Hidden))));
            foreach (SPSolution s in farm.Solutions.Items)
                root.Add(new XElement("Solution", new XAttribute("Id", s.Id), new XAttribute("Name", s.Name), new XAttribute("Deployed", B(s.Deployed))));
            root.Add(new XElement("Props", farm.Properties.Cast<DictionaryEntry>().Select(p => Value(Convert.ToString(p.Key, CultureInfo.InvariantCulture), p.Value))));
            foreach (SPChange c in SPChangeLog.All)
            {
                XElement ce = new XElement("Change", new XAttribute("Kind", c.GetType().Name), new XAttribute("Type", c.ChangeType), new XAttribute("Time", c.Time.Ticks),
                    new XAttribute("Site", c.SiteId), new XAttribute("Db", c.ContentDbId), new XAttribute("Url", c.InternalUrl ?? ""));
                foreach (System.Reflection.PropertyInfo p in c.GetType().GetProperties().Where(p => p.DeclaringType == c.GetType()))
                    ce.Add(new XAttribute(p.Name, Convert.ToString(p.GetValue(c, null), CultureInfo.InvariantCulture)));
                root.Add(ce);
            }
            foreach (SPService service in farm.Services.Items)
                foreach (SPJobDefinition job in service.JobDefinitions.Items) root.Add(SaveJob(job, "Service", service.Id));
            foreach (SPWebService service in farm.Services.OfType<SPWebService>())
                foreach (SPWebApplication app in service.WebApplications.Items)
                    foreach (SPJobDefinition job in app.JobDefinitions.Items) root.Add(SaveJob(job, "WebApp", app.Id));
            foreach (SPWebService service in farm.Services.OfType<SPWebService>())
                foreach (SPWebApplication app in service.WebApplications.Items)
                {
                    XElement a = new XElement("WebApp", new XAttribute("Id", app.Id), new XAttribute("Name", app.Name ?? ""), new XAttribute("Url", app.RootUrl),
                        new XAttribute("Admin", B(app is SPAdministrationWebApplication)),
                        new XAttribute("Db", app.ContentDatabases.Items.First().Id), Features(app.Features),
                        new XElement("Props", app.Properties.Cast<DictionaryEntry>().Select(p => Value(Convert.ToString(p.Key, CultureInfo.InvariantCulture), p.Value))));
                    foreach (SPSite site in app.Sites.Items) a.Add(SaveSite(site.Store));
                    root.Add(a);
                }
            return root;
        }

        private static XElement SaveJob(SPJobDefinition job, string ownerKind, Guid ownerId)
        {
            return new XElement("Job", new XAttribute("Type", job.GetType().AssemblyQualifiedName), new XAttribute("Id", job.Id), new XAttribute("Name", job.Name ?? ""),
                new XAttribute("Title", job.Title ?? ""), new XAttribute("Schedule", job.Schedule == null ? "" : job.Schedule.ToString()), new XAttribute("Disabled", B(job.IsDisabled)),
                new XAttribute("Lock", job.LockType), new XAttribute("OwnerKind", ownerKind), new XAttribute("Owner", ownerId),
                PersistedFields(job).Select(f => new XElement("Field", new XAttribute("Name", f.Name), Convert.ToString(f.GetValue(job), CultureInfo.InvariantCulture))));
        }

        /// <summary>The job's fields marked [Persisted], which are kept with the job definition.</summary>
        private static IEnumerable<System.Reflection.FieldInfo> PersistedFields(SPJobDefinition job)
        {
            for (Type t = job.GetType(); t != typeof(SPJobDefinition); t = t.BaseType)
                foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (f.IsDefined(typeof(PersistedAttribute), false)) yield return f;
        }

        private static XElement Receivers(SPEventReceiverDefinitionCollection receivers)
        {
            return new XElement("Receivers", receivers.Items.Select(r => new XElement("Receiver", new XAttribute("Id", r.Id), new XAttribute("Name", r.Name ?? ""), new XAttribute("Assembly", r.Assembly ?? ""),
                new XAttribute("Class", r.Class ?? ""), new XAttribute("Type", r.Type), new XAttribute("Sequence", r.SequenceNumber), new XAttribute("Data", r.Data ?? ""))));
        }

        private static void LoadReceivers(SPEventReceiverDefinitionCollection target, XElement owner)
        {
            XElement e = owner.Element("Receivers");
            if (e == null) return;
            foreach (XElement r in e.Elements("Receiver"))
            {
                SPEventReceiverType type; Enum.TryParse(S(r, "Type"), out type);
                SPEventReceiverDefinition d = target.Add();
                d.Id = G(r, "Id"); d.Name = S(r, "Name"); d.Assembly = S(r, "Assembly"); d.Class = S(r, "Class"); d.Type = type; d.SequenceNumber = I(r, "Sequence"); d.Data = S(r, "Data");
                d.Update();
            }
        }

        private static XElement Features(SPFeatureCollection features)
        {
            return new XElement("Features", features.Items.Select(f => new XElement("Feature", new XAttribute("Id", f.DefinitionId))));
        }

        private static XElement SaveSite(SPSiteStore s)
        {
            XElement e = new XElement("Site", new XAttribute("Id", s.Id), new XAttribute("Url", s.ServerRelativeUrl), new XAttribute("Owner", s.Owner == null ? 0 : s.Owner.ID),
                new XAttribute("Next", s.NextPrincipalId), new XAttribute("PortalName", s.PortalName ?? ""), new XAttribute("PortalUrl", s.PortalUrl ?? ""), Features(s.Features));
            foreach (SPPrincipal p in s.Principals)
            {
                SPUser u = p as SPUser;
                SPGroup g = p as SPGroup;
                if (u != null)
                    e.Add(new XElement("User", new XAttribute("Id", u.ID), new XAttribute("Login", u.LoginName ?? ""), new XAttribute("Name", u.Name ?? ""),
                        new XAttribute("Email", u.Email ?? ""), new XAttribute("Notes", u.Notes ?? ""), new XAttribute("Admin", B(u.IsSiteAdmin))));
                else if (g != null)
                    e.Add(new XElement("Group", new XAttribute("Id", g.ID), new XAttribute("Name", g.Name ?? ""), new XAttribute("Description", g.Description ?? ""),
                        new XAttribute("Owner", g.Owner == null ? 0 : g.Owner.ID), g.Members.Select(m => new XElement("Member", new XAttribute("Id", m.ID)))));
            }
            foreach (SPWeb web in s.AllWebs) e.Add(SaveWeb(web));
            return e;
        }

        /// <summary>
        /// Only these web settings are saved, together with the property bags, features, role data,
        /// fields, content types, navigation, lists, alerts and loose files below; other values of
        /// a web's state are not kept across a load.
        /// </summary>
        private static readonly string[] WebValues = { "Title", "Description", "Language", "TreeViewEnabled", "QuickLaunchEnabled", "SiteLogoUrl", "SiteLogoDescription", "MasterUrl", "CustomMasterUrl", "AlternateCssUrl", "UIVersion", "Theme", "WelcomePage" };

        private static XElement SaveWeb(SPWeb web)
        {
            SPWeb.WebState st = web.S;
            XElement e = new XElement("Web", new XAttribute("Id", web.ID), new XAttribute("Url", web.ServerRelativeUrl), new XAttribute("Parent", web.ParentWeb == null ? Guid.Empty : web.ParentWeb.ID),
                new XAttribute("Template", web.WebTemplate + "#" + web.Configuration), new XAttribute("Author", st.Author == null ? 0 : st.Author.ID));
            foreach (string k in WebValues)
            {
                object v;
                if (st.Values.TryGetValue(k, out v)) e.Add(Value(k, v is uint ? (object)(int)(uint)v : v));
            }
            e.Add(new XElement("Props", st.AllProperties.Cast<DictionaryEntry>().Select(p => Value(Convert.ToString(p.Key, CultureInfo.InvariantCulture), p.Value))));
            foreach (DictionaryEntry p in st.Properties) e.Add(new XElement("Bag", new XAttribute("k", p.Key), p.Value ?? ""));
            e.Add(Features(st.Features));
            if (st.RoleDefinitions != null && !web.IsRootWeb || (web.IsRootWeb))
            {
                if (st.RoleDefinitions != null)
                    e.Add(new XElement("RoleDefinitions", st.RoleDefinitions.Items.Select(d => new XElement("RoleDefinition", new XAttribute("Id", d.Id), new XAttribute("Name", d.Name ?? ""),
                        new XAttribute("Description", d.Description ?? ""), new XAttribute("Type", d.Type), new XAttribute("Perms", (ulong)d.BasePermissions), new XAttribute("Order", d.Order), new XAttribute("Hidden", B(d.Hidden))))));
            }
            if (st.RoleAssignments != null) e.Add(RoleAssignments(st.RoleAssignments));
            e.Add(new XElement("Fields", st.Fields.Items.Select(f => new XElement("Field", f.SchemaXml))));
            e.Add(new XElement("ContentTypes", st.ContentTypes.Items.Select(SaveContentType)));
            e.Add(new XElement("Navigation", new XAttribute("UseShared", B(st.Navigation.UseShared)),
                new XElement("Quick", st.Navigation.QuickLaunch.Items.Select(SaveNode)), new XElement("Top", st.Navigation.TopNavigationBar.Items.Select(SaveNode))));
            foreach (SPList list in st.Lists.Items) e.Add(SaveList(list));
            foreach (SPAlert a in st.Alerts.Items)
                e.Add(new XElement("Alert", new XAttribute("Title", a.Title ?? ""), new XAttribute("List", a.List == null ? Guid.Empty : a.List.ID), new XAttribute("Item", a.ItemID),
                    new XAttribute("User", a.User == null ? 0 : a.User.ID), new XAttribute("Type", a.AlertType), new XAttribute("Frequency", a.AlertFrequency), new XAttribute("Event", a.EventType)));
            foreach (SPFolder folder in web.AllFolders().Where(f => f.List == null && f.ParentWeb == web))
                foreach (SPFile file in folder.Files.Items)
                    e.Add(SaveFile(file));
            return e;
        }

        private static XElement RoleAssignments(SPRoleAssignmentCollection assignments)
        {
            return new XElement("RoleAssignments", assignments.Items.Select(a => new XElement("RoleAssignment", new XAttribute("Member", a.Member.ID),
                a.RoleDefinitionBindings.Items.Select(d => new XElement("Bind", new XAttribute("Id", d.Id))))));
        }

        private static XElement SaveNode(SPNavigationNode n)
        {
            return new XElement("Node", new XAttribute("Id", n.Id), new XAttribute("Title", n.Title ?? ""), new XAttribute("Url", n.Url ?? ""), new XAttribute("External", B(n.IsExternal)), new XAttribute("Visible", B(n.IsVisible)),
                n.Properties.Cast<DictionaryEntry>().Select(p => new XElement("Prop", new XAttribute("k", p.Key), Convert.ToString(p.Value, CultureInfo.InvariantCulture))),
                n.Children == null ? null : n.Children.Items.Select(SaveNode));
        }

        private static XElement SaveContentType(SPContentType c)
        {
            return new XElement("ContentType", new XAttribute("Id", c.Id), new XAttribute("Name", c.Name ?? ""), new XAttribute("Group", c.Group ?? ""), new XAttribute("Description", c.Description ?? ""),
                new XAttribute("Hidden", B(c.Hidden)), new XAttribute("ReadOnly", B(c.ReadOnly)), new XAttribute("Sealed", B(c.Sealed)), new XAttribute("DocumentTemplate", c.DocumentTemplate ?? ""),
                c.FieldLinks.Items.Select(l => new XElement("Link", new XAttribute("Id", l.Id), new XAttribute("Name", l.Name ?? ""), new XAttribute("DisplayName", l.DisplayName ?? ""),
                    new XAttribute("Required", B(l.Required)), new XAttribute("Hidden", B(l.Hidden)))));
        }

        /// <summary>
        /// Only these list flags are saved, with the version limits beside them; other list
        /// settings are not kept across a load.
        /// </summary>
        private static readonly string[] ListFlags = { "ContentTypesEnabled", "EnableVersioning", "EnableMinorVersions", "EnableModeration", "EnableAttachments", "EnableFolderCreation", "ForceCheckout", "Hidden", "OnQuickLaunch", "AllowDeletion" };

        private static XElement SaveList(SPList list)
        {
            XElement e = new XElement("List", new XAttribute("Id", list.ID), new XAttribute("Title", list.Title ?? ""), new XAttribute("Description", list.Description ?? ""),
                new XAttribute("Url", list.RootFolder.Url), new XAttribute("Template", (int)list.BaseTemplate), new XAttribute("Next", list.NextItemId),
                new XAttribute("Feature", list.TemplateFeatureId), new XAttribute("Major", list.MajorVersionLimit), new XAttribute("Minor", list.MajorWithMinorVersionsLimit));
            foreach (string flag in ListFlags) e.Add(new XAttribute(flag, B((bool)typeof(SPList).GetProperty(flag).GetValue(list, null))));
            if (list.HasUniqueRoleAssignments) e.Add(RoleAssignments(list.RoleAssignments));
            e.Add(new XElement("Fields", list.Fields.Items.Select(f => new XElement("Field", f.SchemaXml))));
            e.Add(new XElement("ContentTypes", list.ContentTypes.Items.Select(SaveContentType)));
            e.Add(Receivers(list.EventReceivers));
            e.Add(new XElement("Workflows", list.WorkflowAssociations.Items.Select(a => new XElement("Workflow", new XAttribute("Id", a.Id), new XAttribute("Template", a.BaseTemplate.Id),
                new XAttribute("Name", a.Name ?? ""), new XAttribute("Tasks", a.TaskListTitle ?? ""), new XAttribute("History", a.HistoryListTitle ?? ""), new XAttribute("Enabled", B(a.Enabled)),
                new XAttribute("Manual", B(a.AllowManual)), new XAttribute("OnCreate", B(a.AutoStartCreate)), new XAttribute("OnChange", B(a.AutoStartChange)), a.AssociationData ?? ""))));
            e.Add(new XElement("Views", list.Views.Items.Select(v => new XElement("View", new XAttribute("Id", v.ID), new XAttribute("Title", v.Title ?? ""), new XAttribute("Query", v.Query ?? ""),
                new XAttribute("RowLimit", v.RowLimit), new XAttribute("Paged", B(v.Paged)), new XAttribute("Default", B(v.DefaultView)), new XAttribute("Hidden", B(v.Hidden)), new XAttribute("Scope", v.Scope),
                v.ViewFields.Names.Select(n => new XElement("F", n))))));
            foreach (SPFolder folder in list.ParentWeb.AllFolders().Where(f => f.List == list && f != list.RootFolder && f.Item == null))
                e.Add(new XElement("PlainFolder", new XAttribute("Url", folder.ServerRelativeUrl)));
            foreach (SPListItem item in list.AllItems.OrderBy(i => i.InFolder.ServerRelativeUrl.Length).ThenBy(i => i.ID))
            {
                XElement ie = new XElement("Item", new XAttribute("Id", item.ID), new XAttribute("UniqueId", item.UniqueId), new XAttribute("Folder", item.InFolder.ServerRelativeUrl),
                    new XAttribute("Kind", item.FileSystemObjectType), new XAttribute("Moderation", (int)item.ModerationInformation.Status), new XAttribute("Comment", item.ModerationInformation.Comment ?? ""),
                    item.Values.Select(kv => Value(kv.Key, kv.Value)),
                    item.VersionList.Select(v => new XElement("Version", new XAttribute("Id", v.VersionId), v.Values.Select(kv => Value(kv.Key, kv.Value)))));
                if (item.Folder != null) ie.Add(new XAttribute("Name", item.Folder.Name));
                if (item.File != null) ie.Add(SaveFile(item.File));
                if (item.HasUniqueRoleAssignments) ie.Add(RoleAssignments(item.RoleAssignments));
                foreach (string name in item.Attachments.Names) ie.Add(new XElement("Attachment", new XAttribute("Name", name), Convert.ToBase64String(item.Attachments.Open(name) ?? new byte[0])));
                e.Add(ie);
            }
            return e;
        }

        private static XElement SaveFile(SPFile f)
        {
            return new XElement("File", new XAttribute("Name", f.Name), new XAttribute("Folder", f.InFolder.ServerRelativeUrl), new XAttribute("UniqueId", f.UniqueId),
                new XAttribute("UIVersion", f.UIVersion), new XAttribute("Level", (int)f.Level), new XAttribute("Comment", f.CheckInComment ?? ""),
                new XAttribute("Created", f.TimeCreated.Ticks), new XAttribute("Modified", f.TimeLastModified.Ticks), new XAttribute("Customized", (int)f.CustomizedPageStatus),
                new XElement("Content", Convert.ToBase64String(f.Content)), Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager.Save(f),
                f.VersionList.Select(v => new XElement("FileVersion", new XAttribute("Id", v.ID), new XAttribute("Comment", v.CheckInComment ?? ""), new XAttribute("Created", v.Created.Ticks), Convert.ToBase64String(v.Content))));
        }

        internal static void SaveSiteTo(SPSiteStore site, string file) { SaveSite(site).Save(file); }

        /// <summary>Loads a saved site collection under another URL, as a new site collection.</summary>
        internal static void RestoreSiteFrom(SPWebApplication app, string serverRelativeUrl, string file)
        {
            XElement site = XElement.Load(file);
            string oldPath = S(site, "Url");
            foreach (XAttribute a in site.DescendantsAndSelf().Attributes().Where(x => x.Name == "Url" || x.Name == "Folder"))
            {
                if (a.Parent.Name == "Node") continue;
                string v = a.Value;
                if (!v.StartsWith("/")) continue;
                if (oldPath == "/") a.Value = serverRelativeUrl == "/" ? v : serverRelativeUrl + v;
                else if (SPUrl.IsUnder(v, oldPath)) a.Value = (serverRelativeUrl == "/" ? "" : serverRelativeUrl) + v.Substring(oldPath.Length);
                if (a.Value.Length == 0) a.Value = "/";
            }
            site.SetAttributeValue("Id", Guid.NewGuid());
            bool wasLoading = _loading;
            _loading = true;
            try { LoadSite(app, site); }
            finally { _loading = wasLoading; }
            Changed();
        }

        // ---------------------------------------------------------------- load

        private static void Load(SPFarm farm, XElement root)
        {
            foreach (XElement d in root.Elements("FeatureDefinition"))
            {
                SPFeatureScope scope; Enum.TryParse(S(d, "Scope"), out scope);
                farm.FeatureDefinitions.Add(new SPFeatureDefinition(G(d, "Id"), S(d, "Name"), scope) { Hidden = B(d, "Hidden") });
            }
            foreach (XElement s in root.Elements("Solution"))
            {
                SPSolution solution = farm.Solutions.Add(S(s, "Name"));
                solution.Id = G(s, "Id");
                // Only a solution's name, Id and deployed state are saved, not its package or
                // deployment time: a deployed solution is deployed again on load with the current
                // time.
                if (B(s, "Deployed")) solution.Deploy(DateTime.Now, false, false);
            }
            foreach (XElement p in root.Elements("Props").Elements("V")) farm.Properties[S(p, "k")] = Value(p);
            foreach (XElement a in root.Elements("WebApp"))
            {
                SPWebApplication app;
                if (B(a, "Admin"))
                {
                    app = SPAdministrationWebApplication.GetInstanceLocalToFarm(farm);
                    app.Sites.Items.Clear();
                }
                else
                {
                    // A web application keeps only its URL, name, Id, first content database Id,
                    // features, properties, sites and jobs; zones, alternate access mappings and
                    // the other settings of a SharePoint web application are not saved.
                    app = new SPWebApplicationBuilder(farm) { DefaultZoneUri = new Uri(S(a, "Url")), ServerComment = S(a, "Name") }.Create();
                }
                app.Id = G(a, "Id");
                if (a.Attribute("Db") != null) app.ContentDatabases.Items.First().Id = G(a, "Db");
                LoadFeatures(app.Features, a);
                foreach (XElement p in a.Elements("Props").Elements("V")) app.Properties[S(p, "k")] = Value(p);
                foreach (XElement s in a.Elements("Site")) LoadSite(app, s);
            }
            foreach (XElement j in root.Elements("Job"))
            {
                Type type = Type.GetType(S(j, "Type"), false);
                SPJobDefinition job = type == null ? null : Activator.CreateInstance(type, true) as SPJobDefinition;
                if (job == null) continue;
                SPPersistedObject owner = S(j, "OwnerKind") == "WebApp" ? (SPPersistedObject)SPWebApplication.LookupById(G(j, "Owner")) : farm.Services.Items.FirstOrDefault(s => s.Id == G(j, "Owner"));
                if (owner == null) continue;
                SPJobLockType lockType; Enum.TryParse(S(j, "Lock"), out lockType);
                job.Restore(G(j, "Id"), S(j, "Name"), owner, lockType);
                job.Title = S(j, "Title");
                job.IsDisabled = B(j, "Disabled");
                if (!string.IsNullOrEmpty(S(j, "Schedule"))) job.Schedule = SPSchedule.FromString(S(j, "Schedule"));
                foreach (System.Reflection.FieldInfo f in PersistedFields(job))
                {
                    XElement v = j.Elements("Field").FirstOrDefault(x => S(x, "Name") == f.Name);
                    // Each [Persisted] field is saved as the string that Convert.ToString makes of
                    // it and rebuilt with Convert.ChangeType, so it keeps only what can be
                    // converted back from that string; SharePoint's persisted objects also keep
                    // fields such as collections.
                    if (v != null) f.SetValue(job, Convert.ChangeType(v.Value, f.FieldType, CultureInfo.InvariantCulture));
                }
                job.Update();
            }
            foreach (XElement c in root.Elements("Change"))
            {
                Type type = typeof(SPChange).Assembly.GetType("Microsoft.SharePoint." + S(c, "Kind"), false);
                if (type == null) continue;
                SPChange change = (SPChange)Activator.CreateInstance(type, true);
                SPChangeType ct; Enum.TryParse(S(c, "Type"), out ct);
                change.ChangeType = ct; change.Time = new DateTime(long.Parse(S(c, "Time"), CultureInfo.InvariantCulture), DateTimeKind.Utc);
                change.SiteId = G(c, "Site"); change.ContentDbId = G(c, "Db"); change.InternalUrl = S(c, "Url");
                foreach (System.Reflection.PropertyInfo p in type.GetProperties().Where(p => p.DeclaringType == type && p.CanWrite))
                {
                    string v = S(c, p.Name);
                    if (v == null) continue;
                    object value = p.PropertyType == typeof(Guid) ? (object)new Guid(v) : p.PropertyType == typeof(int) ? (object)int.Parse(v, CultureInfo.InvariantCulture)
                        : p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, v) : v;
                    p.SetValue(change, value, null);
                }
                SPChangeLog.Restore(change);
            }
        }

        private static void LoadFeatures(SPFeatureCollection features, XElement owner)
        {
            XElement f = owner.Element("Features");
            if (f == null) return;
            foreach (XElement e in f.Elements("Feature")) features.Add(G(e, "Id"), true);
        }

        private static void LoadSite(SPWebApplication app, XElement s)
        {
            List<XElement> webs = s.Elements("Web").ToList();
            XElement rootWeb = webs.First();
            // The site collection is first created with LCID 1033 and the system account, and its
            // saved principals, owner, features and webs then replace what that created; quotas,
            // locks and the other site collection settings of SharePoint are not saved.
            SPSite site = app.Sites.Add(S(s, "Url"), null, null, 1033, S(rootWeb, "Template"), "SHAREPOINT\\system", null, null);
            SPSiteStore store = site.Store;
            store.Id = G(s, "Id");
            store.Principals.Clear();
            foreach (XElement u in s.Elements("User"))
                store.Principals.Add(new SPUser(store, I(u, "Id"), S(u, "Login"), S(u, "Name"), S(u, "Email")) { Notes = S(u, "Notes"), IsSiteAdmin = B(u, "Admin") });
            foreach (XElement g in s.Elements("Group"))
                store.Principals.Add(new SPGroup(store, I(g, "Id"), S(g, "Name")) { Description = S(g, "Description") });
            foreach (XElement g in s.Elements("Group"))
            {
                SPGroup group = store.Principals.OfType<SPGroup>().First(x => x.ID == I(g, "Id"));
                group.Owner = store.Principals.FirstOrDefault(p => p.ID == I(g, "Owner"));
                foreach (XElement m in g.Elements("Member")) { SPUser u = store.Principals.OfType<SPUser>().FirstOrDefault(x => x.ID == I(m, "Id")); if (u != null) group.Members.Add(u); }
            }
            store.NextPrincipalId = I(s, "Next");
            store.Owner = store.Principals.OfType<SPUser>().FirstOrDefault(u => u.ID == I(s, "Owner")) ?? store.Owner;
            store.PortalName = S(s, "PortalName"); store.PortalUrl = S(s, "PortalUrl");
            LoadFeatures(store.Features, s);
            store.RootWeb.S.Author = store.Owner;
            LoadWeb(store.RootWeb, rootWeb);
            foreach (XElement w in webs.Skip(1))
            {
                SPWeb parent = store.AllWebs.First(x => x.ID == G(w, "Parent"));
                SPWeb web = parent.Webs.Add(S(w, "Url"), "", "", 1033, S(w, "Template"), false, false);
                LoadWeb(web, w);
            }
        }

        private static SPPrincipal Principal(SPWeb web, int id) { return web.S.Site.Principals.FirstOrDefault(p => p.ID == id); }

        private static void LoadRoleAssignments(SPWeb web, SPRoleAssignmentCollection target, XElement e)
        {
            foreach (XElement a in e.Elements("RoleAssignment"))
            {
                SPPrincipal member = Principal(web, I(a, "Member"));
                if (member == null) continue;
                SPRoleAssignment ra = new SPRoleAssignment(member);
                foreach (XElement b in a.Elements("Bind"))
                {
                    SPRoleDefinition d = web.RoleDefinitions.Items.FirstOrDefault(x => x.Id == I(b, "Id"));
                    if (d != null) ra.RoleDefinitionBindings.Add(d);
                }
                target.Add(ra);
            }
        }

        private static void LoadWeb(SPWeb web, XElement e)
        {
            SPWeb.WebState st = web.S;
            st.Values["ID"] = G(e, "Id");
            foreach (XElement v in e.Elements("V"))
            {
                object value = Value(v);
                if (S(v, "k") == "Language") value = (uint)(int)value;
                st.Values[S(v, "k")] = value;
            }
            SPUser author = st.Site.Principals.OfType<SPUser>().FirstOrDefault(u => u.ID == I(e, "Author"));
            if (author != null) st.Author = author;
            foreach (XElement p in e.Elements("Props").Elements("V")) st.AllProperties[S(p, "k")] = Value(p);
            foreach (XElement p in e.Elements("Bag")) st.Properties[S(p, "k")] = p.Value;
            LoadFeatures(st.Features, e);
            XElement defs = e.Element("RoleDefinitions");
            if (defs != null)
            {
                if (!web.IsRootWeb) web.RoleDefinitionsBreakInheritance(false, false);
                st.RoleDefinitions.Items.Clear();
                foreach (XElement d in defs.Elements("RoleDefinition"))
                {
                    SPRoleType type; Enum.TryParse(S(d, "Type"), out type);
                    SPRoleDefinition rd = new SPRoleDefinition(I(d, "Id"), S(d, "Name"), type, (SPBasePermissions)ulong.Parse(S(d, "Perms"), CultureInfo.InvariantCulture), I(d, "Order")) { Description = S(d, "Description"), Hidden = B(d, "Hidden"), Owner = st.RoleDefinitions };
                    st.RoleDefinitions.Items.Add(rd);
                }
            }
            XElement assignments = e.Element("RoleAssignments");
            if (assignments != null)
            {
                if (!web.IsRootWeb) web.BreakRoleInheritance(false);
                st.RoleAssignments.Items.Clear();
                LoadRoleAssignments(web, st.RoleAssignments, assignments);
            }
            foreach (XElement f in e.Element("Fields").Elements("Field"))
            {
                XElement schema = XElement.Parse(f.Value);
                if (!st.Fields.Contains(G(schema, "ID"))) st.Fields.AddFieldAsXml(f.Value, false, SPAddFieldOptions.AddFieldInternalNameHint);
            }
            LoadContentTypes(st.ContentTypes, e.Element("ContentTypes"));
            XElement nav = e.Element("Navigation");
            st.Navigation.UseShared = B(nav, "UseShared");
            st.Navigation.QuickLaunch.Items.Clear();
            st.Navigation.TopNavigationBar.Items.Clear();
            foreach (XElement n in nav.Element("Quick").Elements("Node")) LoadNode(st.Navigation.QuickLaunch, n);
            foreach (XElement n in nav.Element("Top").Elements("Node")) LoadNode(st.Navigation.TopNavigationBar, n);
            foreach (XElement l in e.Elements("List")) LoadList(web, l);
            foreach (XElement a in e.Elements("Alert"))
            {
                SPAlert alert = web.Alerts.Add();
                alert.Title = S(a, "Title");
                Guid listId = G(a, "List");
                alert.List = listId == Guid.Empty ? null : web.Lists.Items.FirstOrDefault(x => x.ID == listId);
                if (alert.List != null && I(a, "Item") != 0) alert.Item = alert.List.AllItems.FirstOrDefault(i => i.ID == I(a, "Item"));
                alert.User = st.Site.Principals.OfType<SPUser>().FirstOrDefault(u => u.ID == I(a, "User"));
                SPAlertType at; Enum.TryParse(S(a, "Type"), out at); alert.AlertType = at;
                SPAlertFrequency af; Enum.TryParse(S(a, "Frequency"), out af); alert.AlertFrequency = af;
                SPEventType et; Enum.TryParse(S(a, "Event"), out et); alert.EventType = et;
                alert.Update();
            }
            foreach (XElement f in e.Elements("File"))
            {
                SPFolder folder = EnsureFolder(web, S(f, "Folder"));
                LoadFile(folder.Files.Add(S(f, "Name"), new byte[0], true), f);
            }
        }

        private static SPFolder EnsureFolder(SPWeb web, string serverRelativeUrl)
        {
            SPFolder folder = web.GetFolder(serverRelativeUrl);
            if (folder.Exists) return folder;
            SPFolder parent = EnsureFolder(web, SPUrl.Parent(serverRelativeUrl));
            return parent.SubFolders.Add(SPUrl.Leaf(serverRelativeUrl));
        }

        private static void LoadNode(SPNavigationNodeCollection target, XElement n)
        {
            SPNavigationNode node = target.AddAsLast(new SPNavigationNode(S(n, "Title"), S(n, "Url"), B(n, "External")) { IsVisible = B(n, "Visible"), Id = n.Attribute("Id") == null ? 0 : I(n, "Id") });
            foreach (XElement p in n.Elements("Prop")) node.Properties[S(p, "k")] = p.Value;
            foreach (XElement c in n.Elements("Node")) LoadNode(node.Children, c);
        }

        private static void LoadContentTypes(SPContentTypeCollection target, XElement e)
        {
            foreach (XElement c in e.Elements("ContentType"))
            {
                SPContentTypeId id = new SPContentTypeId(S(c, "Id"));
                SPContentType ct = target[id];
                if (ct == null)
                {
                    ct = new SPContentType(id, null, S(c, "Name")) { Owner = target };
                    target.Items.Add(ct);
                }
                ct.Name = S(c, "Name"); ct.Group = S(c, "Group"); ct.Description = S(c, "Description"); ct.Hidden = B(c, "Hidden");
                ct.ReadOnly = B(c, "ReadOnly"); ct.Sealed = B(c, "Sealed"); ct.DocumentTemplate = S(c, "DocumentTemplate");
                ct.FieldLinks.Items.Clear();
                SPFieldCollection fields = target.List != null ? target.List.Fields : target.Web.AvailableFields;
                foreach (XElement l in c.Elements("Link"))
                {
                    SPField f = fields.Items.FirstOrDefault(x => x.Id == G(l, "Id"));
                    if (f == null) continue;
                    ct.FieldLinks.Items.Add(new SPFieldLink(f) { DisplayName = S(l, "DisplayName"), Required = B(l, "Required"), Hidden = B(l, "Hidden") });
                }
            }
            List<string> keep = e.Elements("ContentType").Select(c => S(c, "Id").ToUpperInvariant()).ToList();
            target.Items.RemoveAll(c => !keep.Contains(c.Id.ToString().ToUpperInvariant()));
        }

        private static void LoadList(SPWeb web, XElement e)
        {
            Guid id = web.Lists.Add(S(e, "Title"), S(e, "Description"), S(e, "Url"), S(e, "Feature"), I(e, "Template"), "101");
            SPList list = web.Lists[id];
            list.ID = G(e, "Id");
            list.RootFolder.ParentListId = list.ID;
            foreach (string flag in ListFlags) typeof(SPList).GetProperty(flag).SetValue(list, B(e, flag), null);
            list.MajorVersionLimit = I(e, "Major"); list.MajorWithMinorVersionsLimit = I(e, "Minor");
            foreach (XElement f in e.Element("Fields").Elements("Field"))
            {
                XElement schema = XElement.Parse(f.Value);
                if (!list.Fields.Contains(G(schema, "ID"))) list.Fields.AddFieldAsXml(f.Value, false, SPAddFieldOptions.AddFieldInternalNameHint);
            }
            LoadContentTypes(list.ContentTypes, e.Element("ContentTypes"));
            LoadReceivers(list.EventReceivers, e);
            XElement workflows = e.Element("Workflows");
            if (workflows != null)
                foreach (XElement w in workflows.Elements("Workflow"))
                {
                    Microsoft.SharePoint.Workflow.SPWorkflowTemplate template = web.WorkflowTemplates[G(w, "Template")];
                    if (template == null) continue;
                    Microsoft.SharePoint.Workflow.SPWorkflowAssociation a = Microsoft.SharePoint.Workflow.SPWorkflowAssociation.CreateListAssociation(template, S(w, "Name"),
                        web.Lists.TryGetList(S(w, "Tasks")), web.Lists.TryGetList(S(w, "History")));
                    a.Id = G(w, "Id"); a.TaskListTitle = S(w, "Tasks"); a.HistoryListTitle = S(w, "History");
                    a.Enabled = B(w, "Enabled"); a.AllowManual = B(w, "Manual"); a.AutoStartCreate = B(w, "OnCreate"); a.AutoStartChange = B(w, "OnChange");
                    a.AssociationData = w.Value;
                    list.WorkflowAssociations.Add(a);
                }
            list.Views.Items.Clear();
            foreach (XElement v in e.Element("Views").Elements("View"))
            {
                System.Collections.Specialized.StringCollection names = new System.Collections.Specialized.StringCollection();
                names.AddRange(v.Elements("F").Select(x => x.Value).ToArray());
                SPView view = list.Views.Add(S(v, "Title"), names, S(v, "Query"), uint.Parse(S(v, "RowLimit"), CultureInfo.InvariantCulture), B(v, "Paged"), B(v, "Default"));
                view.ID = G(v, "Id");
                view.Hidden = B(v, "Hidden");
                SPViewScope scope; Enum.TryParse(S(v, "Scope"), out scope); view.Scope = scope;
            }
            XElement ra = e.Element("RoleAssignments");
            if (ra != null) { list.BreakRoleInheritance(false); LoadRoleAssignments(web, list.RoleAssignments, ra); }
            foreach (XElement pf in e.Elements("PlainFolder")) EnsureFolder(web, S(pf, "Url"));
            foreach (XElement i in e.Elements("Item"))
            {
                SPFolder folder = EnsureFolder(web, S(i, "Folder"));
                SPFileSystemObjectType kind; Enum.TryParse(S(i, "Kind"), out kind);
                SPListItem item;
                if (kind == SPFileSystemObjectType.Folder)
                {
                    SPFolder created = folder.SubFolders.Add(S(i, "Name"));
                    item = created.Item;
                }
                else if (i.Element("File") != null)
                {
                    SPFile file = folder.Files.Add(S(i.Element("File"), "Name"), new byte[0], true);
                    LoadFile(file, i.Element("File"));
                    item = file.Item;
                }
                else
                {
                    item = new SPListItem(list, folder, kind);
                    item.Save(false, false);
                }
                item.Restore(I(i, "Id"), G(i, "UniqueId"));
                item.Values.Clear();
                foreach (XElement v in i.Elements("V")) item.Values[S(v, "k")] = Value(v);
                item.VersionList.Clear();
                foreach (XElement v in i.Elements("Version"))
                {
                    SPListItemVersion version = new SPListItemVersion(item, I(v, "Id"));
                    version.Snapshot(item);
                    version.Values.Clear();
                    foreach (XElement x in v.Elements("V")) version.Values[S(x, "k")] = Value(x);
                    item.VersionList.Add(version);
                }
                item.ModerationInformation.Status = (SPModerationStatusType)I(i, "Moderation");
                item.ModerationInformation.Comment = S(i, "Comment");
                foreach (XElement a in i.Elements("Attachment")) item.Attachments.Add(S(a, "Name"), Convert.FromBase64String(a.Value));
                XElement ira = i.Element("RoleAssignments");
                if (ira != null) { item.BreakRoleInheritance(false); LoadRoleAssignments(web, item.RoleAssignments, ira); }
            }
            list.NextItemId = I(e, "Next");
        }

        private static void LoadFile(SPFile file, XElement f)
        {
            file.Restore(G(f, "UniqueId"), Convert.FromBase64String(f.Element("Content").Value), I(f, "UIVersion"), (SPFileLevel)I(f, "Level"), S(f, "Comment"),
                new DateTime(long.Parse(S(f, "Created"), CultureInfo.InvariantCulture)), new DateTime(long.Parse(S(f, "Modified"), CultureInfo.InvariantCulture)), (SPCustomizedPageStatus)I(f, "Customized"));
            if (f.Element("WebParts") != null) Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager.Load(file, f.Element("WebParts"));
            foreach (XElement v in f.Elements("FileVersion"))
                file.VersionList.Add(new SPFileVersion(file, I(v, "Id"), Convert.FromBase64String(v.Value), S(v, "Comment"), new DateTime(long.Parse(S(v, "Created"), CultureInfo.InvariantCulture)), null));
        }
    }
}
