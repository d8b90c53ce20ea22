/*
 * Carries a slicer choices web part's static filter values across replication. On the source side,
 * each value, description and description flag is copied into a serializable helper, and the list
 * is stored under "ArrStaticValues" in the custom property bag. On the target side, the part's
 * values are cleared and rebuilt from that list. Nothing is done after save.
 */
using System;
using Lorvevex.Replicator.SharePointEvents;
using System.Web.UI.WebControls.WebParts;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEntities;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint.Portal.WebControls;
using System.Collections;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class SPSlicerChoicesWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // The cast throws InvalidCastException if the handler is given another web part type.
            SPSlicerChoicesWebPart spscwp = (SPSlicerChoicesWebPart)WebPart;
            {
                FilterValuePairCollection fvpc = spscwp.StaticValues;
                ArrayList ar = new ArrayList();
                // One helper per FilterValuePair, in the collection's order.
                foreach (FilterValuePair fvp in fvpc)
                {
                    SPSlicerChoicesWebPartHelper sscwph = new SPSlicerChoicesWebPartHelper(fvp.Value, fvp.Description, fvp.HasDescription);
                    ar.Add(sscwph);
                }
                // Hashtable.Add throws ArgumentException if the bag already holds this key, so
                // Persist can run only once per bag.
                CustomWebPartPropertyBag.Add("ArrStaticValues", ar);
            }
        }
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            SPSlicerChoicesWebPart spscwp = (SPSlicerChoicesWebPart)WebPart;
            {
                ArrayList ar = null;
                FilterValuePairCollection fvpc = null;
                // Values are cleared before the key is checked, so a bag without the key leaves
                // the part with no static values.
                spscwp.StaticValues.Clear();
                if (CustomWebPartPropertyBag.Contains("ArrStaticValues")) 
                {
                    ar = (ArrayList)CustomWebPartPropertyBag["ArrStaticValues"];
                    fvpc = new FilterValuePairCollection();
                    // Every element must be a helper, or the loop throws InvalidCastException. The
                    // rebuilt pairs take only Value and Description; HasDescription is not passed
                    // on.
                    foreach (SPSlicerChoicesWebPartHelper sscwph in ar)
                    {
                        FilterValuePair fvp = new FilterValuePair(sscwph.Value, sscwph.Description);
                        fvpc.Add(fvp);
                    }
                }
                if (fvpc != null)
                {
                    spscwp.StaticValues = fvpc;
                }
            }
        }
        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            bool IsWebUpdated = false;            

            // Returns false: nothing is changed after saving.
            return IsWebUpdated;
        }

        #endregion
    }
    /// <summary>
    /// The attribute lets helper instances go through .NET serialization together with the
    /// ArrayList in the property bag.
    /// </summary>
    [Serializable]
    class SPSlicerChoicesWebPartHelper
    {
        string _Value = string.Empty;
        string _Description = string.Empty;
        bool _HasDescription;

        public SPSlicerChoicesWebPartHelper(string Value, string Description, bool HasDescription)
        {
            _Value = Value;
            _Description = Description;
            _HasDescription = HasDescription;
        }

        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                _Value = value;
            }
        }
        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }
        public bool HasDescription
        {
            get
            {
                return _HasDescription;
            }
            set
            {
                _HasDescription = value;
            }
        }
    }
}
