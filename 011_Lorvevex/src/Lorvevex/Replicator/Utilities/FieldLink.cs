using System;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// The legacy name of a content type's field link: ContentTypeSurrogate writes the links
    /// under this type so older readers find their own class.
    /// </summary>
    [Serializable]
    public class FieldLink : Brabefen.Replicator.Entities.FieldLink
    {
        /// <summary>
        /// Copies every value of the given link.
        /// </summary>
        public FieldLink(Brabefen.Replicator.Entities.FieldLink link)
        {
            _xml = link.Xml;
            _name = link.Name;
            _title = link.Title;
            _displayName = link.DisplayName;
            _required = link.Required;
            _hidden = link.Hidden;
            _customization = link.Customization;
            _readOnly = link.ReadOnly;
            _fieldTitle = link.FieldTitle;
            _fieldInternalName = link.FieldInternalName;
        }
    }
}
