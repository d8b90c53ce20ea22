/*
 * Captures the readable, serializable property values of an array of RtWPDataQuery objects and
 * later rebuilds new query objects from them. PersistQueryProperties fills _rtWPDataQueryList with
 * one Hashtable per query, and ApplyQueryProperties reads that list back, so Persist must run
 * first on the same instance. Requested column names are stored separately, as an ArrayList of
 * strings under the "RequestedColumns" key.
 */
#region Using Directives
using System;
using System.Reflection;
using System.Collections;
using OSIsoft.RtBaseline.DataAccess;
using OSIsoft.PresentationServices.Properties;
using Microsoft.SharePoint;
#endregion
namespace Lorvevex.PresentationPublisher.OSIsoftHelpers
{
    [Serializable]
    class RTWPDataQueryHelper
    {
        /// <summary>
        /// One Hashtable per persisted query, in input order, mapping property name to value; null
        /// until PersistQueryProperties runs.
        /// </summary>
        ArrayList _rtWPDataQueryList;
        public RTWPDataQueryHelper()
        {

        }
        public void PersistQueryProperties(RtWPDataQuery[] RtWPDataQuery)
        {
            try
            {
                // A new list replaces any earlier capture, so a second Persist call keeps only the
                // second set of queries.
                _rtWPDataQueryList = new ArrayList();
                foreach (RtWPDataQuery w in RtWPDataQuery)
                {
                    Hashtable _rtWebPartProperties = new Hashtable();

                    PropertyInfo[] piList = w.GetType().GetProperties();
                    for (int i = 0; i < piList.Length; i++)
                    {
                        PropertyInfo pi = (PropertyInfo)piList.GetValue(i);
                        // A getter that throws, or an indexed property called with no index, skips
                        // only that property because the catch is empty.
                        try
                        {
                            object o = new object();
                            string strName = pi.Name.ToString();
                            o = pi.GetValue(w, null);
                            // Null values and values whose runtime type is not marked serializable
                            // are not stored, so on restore the lookup for that name returns null.
                            if (o != null && o.GetType().IsSerializable)
                            {
                                _rtWebPartProperties.Add(strName, o);
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    RequestedColumns rct = w.RequestedColumns;
                    ArrayList RequestedColumnList = new ArrayList();
                    /*
                     * The loop copies the requested columns into an ArrayList so that they are persisted
                     * together with the other query properties.
                     */
                    foreach (string colName in (System.Collections.Generic.List<string>)rct)
                        RequestedColumnList.Add(colName);

                    // Hashtable.Add throws on a duplicate key, so this succeeds only if the loop
                    // above did not already store a RequestedColumns value.
                    _rtWebPartProperties.Add("RequestedColumns", RequestedColumnList);
                    _rtWPDataQueryList.Add(_rtWebPartProperties);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public void ApplyQueryProperties(ref RtWPDataQuery[] RtWPDataQuery)
        {
            try
            {
                // For example, two persisted queries give a list of two tables, so a two-element
                // array is built and slot x gets the query rebuilt from table x.
                RtWPDataQuery[] _RtWPDataQuery = new RtWPDataQuery[_rtWPDataQueryList.Count];
                for (int x = 0; x < _rtWPDataQueryList.Count; x++)
                {
                    Hashtable currentHashTable = (Hashtable)_rtWPDataQueryList[x];

                    RtWPDataQuery Query = new RtWPDataQuery();
                    PropertyInfo[] piList = Query.GetType().GetProperties();

                    for (int i = 0; i < piList.Length; i++)
                    {
                        PropertyInfo pi = (PropertyInfo)piList.GetValue(i);
                        try
                        {
                            string strName = pi.Name.ToString();
                            // The stored value is an ArrayList, not the property's own type, so
                            // RequestedColumns is rebuilt in place below rather than assigned.
                            if (strName != "RequestedColumns")
                            {
                                object o = currentHashTable[strName];
                                // A missing key gives null here; a read-only property or a
                                // rejected value throws, and the empty catch moves on to the next
                                // property.
                                pi.SetValue(Query, o, null);
                            }

                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    /*
                     * The loop is used to load the objects in the RequestedColumnList from the web part properties which 
                     * has List<string> as a property. 
                     */
                    if (currentHashTable.ContainsKey("RequestedColumns") && currentHashTable["RequestedColumns"] != null)
                    {
                        var colList = (ArrayList)currentHashTable["RequestedColumns"];
                        ((System.Collections.Generic.List<string>)Query.RequestedColumns).Clear();
                        foreach (string cols in colList)
                            ((System.Collections.Generic.List<string>)Query.RequestedColumns).Add(cols);
                    }
                    _RtWPDataQuery[x] = Query;
                }
                // The array passed in is ignored and replaced by the rebuilt one, which is why the
                // base handler passes null.
                RtWPDataQuery = _RtWPDataQuery;
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
