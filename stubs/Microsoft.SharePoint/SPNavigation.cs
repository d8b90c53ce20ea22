// Stands in for Microsoft.SharePoint.Navigation (SPNavigation, SPNavigationNode, SPNavigationNodeCollection): a web's quick launch and top navigation held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Navigation
{
    /// <summary>The navigation of a web: quick launch and top bar.</summary>
    public class SPNavigation
    {
        internal readonly List<SPNavigationNode> AllNodes = new List<SPNavigationNode>();
        internal int NextId = 1000;

        internal SPNavigation(SPWeb web)
        {
            Web = web;
            QuickLaunchRoot = new SPNavigationNode(this, 1025, "Quick launch", "");
            TopRoot = new SPNavigationNode(this, 1002, "SharePoint Top Navbar", "");
            AllNodes.Add(QuickLaunchRoot); AllNodes.Add(TopRoot);
        }

        internal SPNavigationNode QuickLaunchRoot { get; private set; }
        internal SPNavigationNode TopRoot { get; private set; }

        public SPWeb Web { get; private set; }
        public bool UseShared { get; set; }
        public SPNavigationNodeCollection QuickLaunch { get { return QuickLaunchRoot.Children; } }
        public SPNavigationNodeCollection TopNavigationBar { get { return TopRoot.Children; } }
        public SPNavigationNode Home { get { return TopRoot; } }

        public SPNavigationNode GetNodeById(int id) { return AllNodes.FirstOrDefault(n => n.Id == id); }

    }

    /// <summary>A navigation link with its children.</summary>
    public class SPNavigationNode
    {
        private SPNavigation _navigation;

        public SPNavigationNode(string title, string url) : this(title, url, false) { }

        public SPNavigationNode(string title, string url, bool isExternal)
        {
            Title = title; Url = url; IsExternal = isExternal; IsVisible = true; Properties = new Hashtable(); LastModified = DateTime.UtcNow;
        }

        internal SPNavigationNode(SPNavigation navigation, int id, string title, string url) : this(title, url)
        {
            _navigation = navigation; Id = id;
            Children = new SPNavigationNodeCollection(this);
        }

        internal void Attach(SPNavigation navigation, SPNavigationNode parent)
        {
            _navigation = navigation; Parent = parent;
            // Ids come from an in-memory counter that starts at 1000 and is kept above any id a
            // node already has, rather than being assigned by SharePoint's content database.
            if (Id == 0) Id = navigation.NextId++;
            else if (Id >= navigation.NextId) navigation.NextId = Id + 1;
            if (Children == null) Children = new SPNavigationNodeCollection(this);
            if (!navigation.AllNodes.Contains(this)) navigation.AllNodes.Add(this);
        }

        public int Id { get; internal set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool IsExternal { get; private set; }
        public bool IsVisible { get; set; }
        public DateTime LastModified { get; private set; }
        public Hashtable Properties { get; private set; }
        public SPNavigationNode Parent { get; private set; }
        public int ParentId { get { return Parent == null ? 0 : Parent.Id; } }
        public SPNavigation Navigation { get { return _navigation; } }
        public SPNavigationNodeCollection Children { get; private set; }

        public void Update() { LastModified = DateTime.UtcNow; SPFarmStore.Changed(); }

        public void Delete()
        {
            if (Parent != null) Parent.Children.Items.Remove(this);
            // Only this node leaves the navigation's node list. Its children stay reachable
            // through GetNodeById, whereas SharePoint deletes a node's child nodes along with it.
            if (_navigation != null) _navigation.AllNodes.Remove(this);
        }

        public void Move(SPNavigationNodeCollection collection, SPNavigationNode previousSibling)
        {
            if (Parent != null) Parent.Children.Items.Remove(this);
            collection.Add(this, previousSibling);
        }

        public void MoveToFirst(SPNavigationNodeCollection collection) { if (Parent != null) Parent.Children.Items.Remove(this); collection.AddAsFirst(this); }
    }

    /// <summary>The children of a navigation node, in order.</summary>
    public class SPNavigationNodeCollection : SPStubCollection<SPNavigationNode>
    {
        private readonly SPNavigationNode _parent;
        internal SPNavigationNodeCollection(SPNavigationNode parent) { _parent = parent; }

        public SPNavigationNode Parent { get { return _parent; } }
        public SPNavigation Navigation { get { return _parent.Navigation; } }

        public SPNavigationNode AddAsFirst(SPNavigationNode node) { node.Attach(_parent.Navigation, _parent); Items.Insert(0, node); return node; }
        public SPNavigationNode AddAsLast(SPNavigationNode node) { node.Attach(_parent.Navigation, _parent); Items.Add(node); return node; }

        public SPNavigationNode Add(SPNavigationNode node, SPNavigationNode previousNode)
        {
            node.Attach(_parent.Navigation, _parent);
            int i = previousNode == null ? -1 : Items.IndexOf(previousNode);
            Items.Insert(i + 1, node);
            return node;
        }

        public void Delete(SPNavigationNode node) { node.Delete(); }
    }
}
