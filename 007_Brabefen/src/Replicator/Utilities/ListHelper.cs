/*
 * Supplies list helpers whose base versions return fixed defaults. CreateHelper chooses by
 * SharePoint major version: either this base class, or a subclass created by type name from the
 * assembly that WSSVersionHelper.GetAssembly loads.
 */
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;

namespace Brabefen.Replicator.Utilities
{
    public class ListHelper
    {
        public static ListHelper CreateHelper()
        {
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                return (ListHelper)WSSVersionHelper.GetAssembly().CreateInstance("Brabefen.Replicator.WSS40.Utilities.ListHelper");
            }

            return new ListHelper();
        }

        /// <summary>
        /// Int32.MinValue is the base class's result, not a real count.
        /// </summary>
        public virtual int GetRelatedFieldCount(ReplicatorListEntity List)
        { return Int32.MinValue; }

        public virtual bool IsFieldIndexed(Guid spFieldId, SPList List)
        {
            return false;
        }

        public virtual bool IsFieldIndexable(SPField Field)
        {
            return false;
        }
    }
}
