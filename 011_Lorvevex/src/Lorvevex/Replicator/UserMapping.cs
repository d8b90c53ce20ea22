/*
 * Exposes one UserMappingsDS row as a read-only mapping from an old user name to a new one for a
 * virtual server. Values are read live from the row rather than copied. Disposal is guarded so the
 * base class cleanup runs once however often Dispose is called.
 */
using System;
using System.Data.SqlClient;

using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    public class UserMapping : DatabaseBaseObject
    {
#region Constructors
        internal UserMapping(BaseCollection ParentCollection, UserMappingsDS.UserMappingsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {

        }
#endregion

#region Properties
        /// <summary>
        /// The cast holds because the constructor hands the base class a UserMappingsRow.
        /// </summary>
        internal UserMappingsDS.UserMappingsRow Row
        {
            get
            {
                return (UserMappingsDS.UserMappingsRow)row;
            }
        }
        
        public UserMapping CurrentUserMapping 
        {
            get
            {
                return this;
            }
        }
#endregion

#region Dispose Methods
        private bool _disposed;

        protected override void Dispose(bool Disposing)
        {
            //Prevent redundant calls to Dispose.
            //Dispose gets called at least once, 
            //but may get called by multiple clients.
            if (!_disposed)
            {
                try
                {
                }
                finally
                {
                    base.Dispose(Disposing);
                }
            }
            _disposed = true;
        }
#endregion

        /// <summary>
        /// Each property reads through Row, so later edits to the underlying row show up
        /// immediately.
        /// </summary>
        public Guid VirtualServerID
        {
            get
            {
                return Row.VirtualServerID;
            }
        }

        public string OldUser
        {
            get
            {
                return Row.OldUser;
            }
        }

        public string NewUser
        {
            get
            {
                return Row.NewUser;
            }
        }

        
    }
}
