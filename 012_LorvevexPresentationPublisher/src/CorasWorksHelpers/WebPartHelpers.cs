/*
 * Serializable holders that keep a web part's per-view list references from capture at the source
 * until rebuilding at the destination. CWWebPartHelper holds one CWWebPartViewHelper per
 * configuration ID, and each view holds CWListHelper items in its untyped Lists. At construction,
 * CWListHelper works out a path relative to a base web and whether the list's parent web lies
 * under that base. The apply step uses these to reopen the web at the destination.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Lorvevex.PresentationPublisher.CorasWorksHelpers
{
    [Serializable]
    public class CWListHelper
    {
        private bool _TouchUpUrl = false;

        private string _ParentWebTitle = string.Empty;

        public string ParentWebTitle
        {
            get { return _ParentWebTitle; }
            set { _ParentWebTitle = value; }
        }

        private string _ListUrl = string.Empty;

        public string ListUrl
        {
            get { return _ListUrl; }
            set { _ListUrl = value; }
        }

        private string _Title = string.Empty;

        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        private string _ParentWebUrl = string.Empty;

        public string ParentWebUrl
        {
            get { return _ParentWebUrl; }
            set { _ParentWebUrl = value; }
        }

        private string _ParentWebRelativeUrl = string.Empty;

        public string ParentWebRelativeUrl
        {
            get { return _ParentWebRelativeUrl; }
            set { _ParentWebRelativeUrl = value; }
        }

        public CWListHelper(Microsoft.SharePoint.SPWeb spWeb, string parentWebTitle, string parentWebUrl, string listUrl, string title)
        {
            Microsoft.SharePoint.SPWeb parentWeb = null;
            try
            {
                this.ParentWebTitle = parentWebTitle;
                this.ParentWebUrl = parentWebUrl;
                this.ListUrl = listUrl;
                this.Title = title;
                if (spWeb.IsRootWeb)
                {
                    parentWeb = spWeb;
                }
                else
                {
                    parentWeb = spWeb.ParentWeb;
                }
                
                _ParentWebRelativeUrl = this.ParentWebUrl.Replace(parentWeb.Url, "");
                if (_ParentWebRelativeUrl.StartsWith("/"))
                {
                    _ParentWebRelativeUrl = _ParentWebRelativeUrl.Substring(1, _ParentWebRelativeUrl.Length - 1);
                }
                // Set when the base URL appears anywhere in the parent web URL, ignoring case; the
                // Replace above matches case exactly.
                if (this.ParentWebUrl.ToUpper().IndexOf(parentWeb.Url.ToUpper()) >= 0) 
                { 
                    _TouchUpUrl = true; 
                }
            }
            catch { }
        }

        public bool TouchUpUrl
        {
            get { return _TouchUpUrl; }
            set { _TouchUpUrl = value; }
        }
    }

    [Serializable]
    public class CWWebPartHelper
    {
        private IList<CWWebPartViewHelper> _CorasWorksViews = new List<CWWebPartViewHelper>();

        public IList<CWWebPartViewHelper> Views
        {
            get { return _CorasWorksViews; }
            set { _CorasWorksViews = value; }
        }
    }

    [Serializable]
    public class CWWebPartViewHelper
    {
        private string _ConfigID = string.Empty;

        public string ConfigID
        {
            get { return _ConfigID; }
            set { _ConfigID = value; }
        }

        /// <summary>
        /// Untyped; the calendar handler adds CWListHelper items and casts each back when applying.
        /// </summary>
        private System.Collections.IList _CorasWorksLists = new System.Collections.ArrayList();

        public System.Collections.IList Lists
        {
            get { return _CorasWorksLists; }
            set { _CorasWorksLists = value; }
        }

        private System.Collections.IList _CorasWorksLibraries = new System.Collections.ArrayList();

        public System.Collections.IList Libraries
        {
            get { return _CorasWorksLibraries; }
            set { _CorasWorksLibraries = value; }
        }
    }
}
