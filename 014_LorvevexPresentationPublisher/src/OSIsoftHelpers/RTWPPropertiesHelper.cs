/*
 * Takes a snapshot of one object's public, serializable property values, stored in a Hashtable
 * keyed by property name, and later writes them back onto an object of the same shape.
 * PersistQueryProperties must run first on the same instance, because ApplyQueryProperties reads
 * the table that it fills.
 */
#region Using Directives
using System;
using System.Reflection;
using System.Collections;
using Microsoft.SharePoint;
#endregion
namespace Lorvevex.PresentationPublisher.OSIsoftHelpers
{
    [Serializable]
    class RTWPPropertiesHelper
    {
        /// <summary>
        /// Maps property name to captured value; replaced on every persist call.
        /// </summary>
        Hashtable _rtWebPartProperties;
        public RTWPPropertiesHelper()
        {

        }
        public void PersistQueryProperties(object WebPartProperties)
        {
            try
            {
                _rtWebPartProperties = new Hashtable();
                PropertyInfo[] piList = WebPartProperties.GetType().GetProperties();
                for (int i = 0; i < piList.Length; i++)
                {
                    PropertyInfo pi = (PropertyInfo)piList.GetValue(i);
                    try
                    {
                        object o = new object();
                        string strName = pi.Name.ToString();
                        o = pi.GetValue(WebPartProperties, null);
                        // Null and non-serializable values are left out, and a property whose
                        // getter throws is skipped by the empty catch.
                        if (o != null && o.GetType().IsSerializable)
                        {
                            _rtWebPartProperties.Add(strName, o);
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public void ApplyQueryProperties(object WebPartProperties)
        {
            try
            {

                PropertyInfo[] piList = WebPartProperties.GetType().GetProperties();
                for (int i = 0; i < piList.Length; i++)
                {
                    PropertyInfo pi = (PropertyInfo)piList.GetValue(i);
                    try
                    {
                        string strName = pi.Name.ToString();
                        if (strName != "RequestedColumns")
                        {
                            // A name absent from the table reads back as null and is still passed
                            // to SetValue; read-only properties and rejected values throw, and the
                            // empty catch skips them.
                            object o = _rtWebPartProperties[strName];
                            pi.SetValue(WebPartProperties, o, null);

                        }

                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
