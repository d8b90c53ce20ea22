/*
 * Immutable pair of a name and a content type identifier: the constructor stores both as given
 * without checks, and the two read-only properties return them.
 */
using System;

namespace Brabefen.Replicator.Entities
{
    [Serializable]
    public class DefaultDocumentItem
    {
        #region Instance Variables

        protected String _name;

        protected String _contentTypeId;

        #endregion

        #region Constructors

        public DefaultDocumentItem(String name, String contentTypeId)
        {
            _name = name;
            _contentTypeId = contentTypeId;
        }

        #endregion

        #region Public Properties

        public String Name
        {
            get { return _name; }
        }

        public String ContentTypeId
        {
            get { return _contentTypeId; }
        }

        #endregion
    }
}
