// Stands in for Microsoft.SharePoint.WebControls: the page controls that the admin pages and user controls declare (input form sections, toolbars, grids, master-page controls), as plain ASP.NET controls.
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A labelled row of an input form; the row's controls are declared inside it.</summary>
    [ParseChildren(false)]
    public class InputFormControl : UserControl
    {
        public string LabelText { get; set; }
    }

    public class InputFormTextBox : TextBox
    {
        public bool RichText { get; set; }
    }

    public class InputFormRadioButton : RadioButton
    {
        public string LabelText { get; set; }
    }

    /// <summary>A titled section of an input form; its rows are declared inside it.</summary>
    [ParseChildren(false)]
    public class InputFormSection : UserControl
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Collapsed { get; set; }
    }

    /// <summary>The OK / Cancel row of an admin page; its buttons are declared inside it.</summary>
    [ParseChildren(false)]
    public class ButtonSection : UserControl
    {
    }

    /// <summary>A toolbar of buttons.</summary>
    public class ToolBar : UserControl
    {
        public Control Buttons { get { return FindControl("Buttons") ?? this; } }
        public Control RightButtons { get { return FindControl("RightButtons") ?? this; } }
        public string Title { get; set; }
    }

    /// <summary>A button of a toolbar: text, image, link or a click.</summary>
    public class ToolBarButton : Control, IPostBackEventHandler
    {
        public string Text { get; set; }
        public string ImageUrl { get; set; }
        public string NavigateUrl { get; set; }
        public string ToolTip { get; set; }
        public string OnClientClick { get; set; }
        public string Padding { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler Click;
        public void RaisePostBackEvent(string eventArgument) { EventHandler h = Click; if (h != null) h(this, EventArgs.Empty); }
    }

    public class SPGridView : GridView
    {
    }

    public class DelegateControl : Control
    {
        public string Scope { get; set; }
    }

    public class SPLinkButton : HyperLink { }

    public class CssLink : WebControl
    {
        public string Version { get; set; }
    }

    public class ScriptLink : Control
    {
        public string Name { get; set; }
        public bool Localizable { get; set; }
        public bool OnDemand { get; set; }
        public static void Register(Page page, string name, bool localizable) { }
    }

    public class CustomJSUrl : Control { }

    public class SoapDiscoveryLink : Control { }

    public class Theme : WebControl { }

    public class EncodedLiteral : Literal
    {
    }

    public class Welcome : UserControl { }

    public class SiteLogoImage : WebControl
    {
        public string AlternateText { get; set; }
    }

    public class ProjectProperty : Control
    {
        public string Property { get; set; }
    }

    /// <summary>Shows its content only to users with the permissions named.</summary>
    public class SPSecurityTrimmedControl : Control
    {
        public SPBasePermissions Permissions { get; set; }
    }

    public class AspMenu : Menu
    {
    }

    public class SPNavigationManager : Control
    {
    }

    /// <summary>The webs of the current site as a hierarchy.</summary>
    public class SPHierarchyDataSourceControl : HierarchicalDataSourceControl
    {
        protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath) { return new SiteMapHierarchicalDataSourceView(new SiteMapNodeCollection()); }
    }

    public class SPRememberScroll : Panel { }

    public class SPTreeView : TreeView { }

    /// <summary>The form digest of a page that posts back.</summary>
    public class FormDigest : WebControl { }

    /// <summary>Picks an item (a web application, a site) that the page works on.</summary>
    public class ContextSelector<T> : UserControl where T : class
    {
        public T CurrentItem { get; set; }
        public event EventHandler ContextChange;
        protected void OnContextChange(EventArgs e) { EventHandler h = ContextChange; if (h != null) h(this, e); }
    }

    /// <summary>Picks a web application of the farm.</summary>
    public class WebApplicationSelector : ContextSelector<SPWebApplication>
    {
    }
}
