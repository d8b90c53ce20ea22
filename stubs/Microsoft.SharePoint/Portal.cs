// Stands in for Microsoft.SharePoint.Portal.WebControls and Microsoft.SharePoint.Publishing.WebControls: the web part classes whose properties the code reads and sets.
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Publishing.Fields;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.Portal.WebControls
{
    /// <summary>A static choice of a choice filter: value and description.</summary>
    [Serializable]
    public class FilterValuePair
    {
        public FilterValuePair() { }
        public FilterValuePair(string value, string description) { Value = value; Description = description; }
        public string Value { get; set; }
        public string Description { get; set; }
        public bool HasDescription { get { return !string.IsNullOrEmpty(Description); } }
    }

    [Serializable]
    public class FilterValuePairCollection : List<FilterValuePair> { }

    public class SPSlicerChoicesWebPart : WebPart
    {
        public FilterValuePairCollection StaticValues { get; set; } = new FilterValuePairCollection();
    }

    public class SpListFilterWebPart : WebPart
    {
        public string ListUrl { get; set; }
        public Guid ViewGuid { get; set; }
        public Guid ValueFieldGuid { get; set; }
        public Guid DescriptionFieldGuid { get; set; }
    }

    public class CategoryWebPart : WebPart { }

    public class CategoryResultsWebPart : WebPart
    {
        public string WebUrl { get; set; }
    }

    public class ContactFieldControl : WebPart
    {
        public int Contact { get; set; }
    }
}

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class SummaryLinkWebPart : WebPart
    {
        public SummaryLinkFieldValue SummaryLinkValue { get; set; } = new SummaryLinkFieldValue();
    }

    public class ContentByQueryWebPart : DataFormWebPart
    {
        public string WebUrl { get; set; }
        public string ListGuid { get; set; }
        public string ListUrl { get; set; }
        public string ListName { get; set; }
        public string ServerTemplate { get; set; }
    }
}
