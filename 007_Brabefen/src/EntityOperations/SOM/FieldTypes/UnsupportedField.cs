/*
 * Stands for a field type that is not handled: adding the field and updating its schema do
 * nothing, and everything else is inherited from Field.
 */
namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    using Brabefen.Replicator.Entities;
    using Microsoft.SharePoint;
    using System;
    using System.Text; using System.Collections; using System.Collections.Generic; using System.Linq;

    [Serializable]
    public class UnsupportedField : Field
    {
        public override void AddField(ReplicatorWebEntity Web)
        {
        }

        public override void UpdateField(SPField field)
        {
        }
    }
}
