/*
 * Maps source list titles to destination list titles read from an XML file. ParseListMappings
 * checks the file against a schema in the install folder, then collects SourceList/DestList
 * attribute pairs into a Hashtable. It returns the table without storing it, so callers assign it
 * through ListMaps before GetRemappedListTitle can translate titles. That method falls back to the
 * title it was given when no mapping applies.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using Lorvevex.Replicator.Utilities.Settings;
using System.Xml.Schema;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Deployment;
using Microsoft.SharePoint.Utilities;

namespace Lorvevex.Replicator.Utilities
{
    [Serializable]
    public class ListMappings
    {
        // Path to XSD file underneath directory where Replicator code is installed.
        private const string XSD_FILE = "ListMapping.xsd";
        
        /// <summary>
        /// Keyed on source title, holding destination title; null until ListMaps is set.
        /// </summary>
        protected Hashtable _listMappings;

        private string _cachedListMappingsXML = string.Empty;

        // Constructor
        public ListMappings()
        {
        }

        public Hashtable ListMaps
        {
            get { return _listMappings; }
            set { _listMappings = value; }
        }
       
        /// <summary>
        /// Parse the ListMappings.xml file that maps source list titles to 
        /// destination list titles.
        /// </summary>
        /// <param name="listMappingsXMLPath">Full path to ListMappings.xml file.</param>
        /// <returns></returns>
        public Hashtable ParseListMappings(string listMappingsXMLPath)
        {
            Hashtable mappings = parseListMappingsXML(listMappingsXMLPath);
            return mappings;
        }

        /// <summary>
        /// Returns the mapped title, or ListTitle itself when the table is null or has no entry. A
        /// missing key yields null, ToString then throws, and the empty catch keeps the original
        /// value.
        /// </summary>
        public string GetRemappedListTitle(string ListTitle)
        {
            string listname = ListTitle;
            try
            {
                if(_listMappings !=null && _listMappings.Count >=0)
                    listname = _listMappings[ListTitle].ToString();
            }
            catch{}
            return listname;
        }

        // Read the XML into a Hashtable of destination list titles,
        // keyed on the source list title.
        private Hashtable parseListMappingsXML(string listMappingsXMLPath)
        {
            // This is what will eventually be returned to caller as
            // our parsed list mappings.
            Hashtable parsedListMappings = null;

            XmlTextReader vReader = null;

            try
            {
                // The schema file name is joined to the install path by plain concatenation, with
                // no separator added.
                string schemaPath = Replicator.InstallPath + XSD_FILE;
                EventSettings eventSettings = new EventSettings();

                // Validate the ListMapping file before proceeding.
                bool isValid = eventSettings.ValidateXML(listMappingsXMLPath, schemaPath);

                // A file that fails schema validation aborts the whole parse, so no partial
                // mappings are returned.
                if (!isValid)
                    throw new System.Exception("File is not valid based on schema. Please try again.");

                //Start reading ListMappings one by one
                try
                {
                    vReader = new XmlTextReader(listMappingsXMLPath);
                    // With no resolver set, external references in the document are not fetched.
                    vReader.XmlResolver = null;
                }
                catch(Exception ex)
                {
                    string errMsg = "Unable to access XmlTextReader object. ERROR:" + ex.ToString() + ".";
                    throw new System.Exception(errMsg);
                }

                if (vReader != null)
                {
                    string sourceList = string.Empty;
                    string destList = string.Empty;

                    // Reads every node in document order; only element nodes are considered below.
                    while (vReader.Read())
                    {
                        XmlNodeType nType = vReader.NodeType;

                        if (nType == XmlNodeType.Element)
                        {
                            // Every element that carries attributes is treated as a mapping entry,
                            // whatever its name.
                            if (vReader.HasAttributes)
                            {
                                // If the attribute is absent, MoveToAttribute leaves the reader on
                                // the element, whose Value is empty, so the entry is reported and
                                // skipped.
                                vReader.MoveToAttribute("SourceList");
                                if (vReader.Value == null || vReader.Value.Length == 0)
                                {
                                    Console.WriteLine("SourceList name on line {0} is empty or null. This List will be skipped.", vReader.LineNumber.ToString());
                                    continue;
                                }
                                else
                                {
                                    // Retrieve source list name from XML attribute.
                                    sourceList = vReader.Value;
                                }

                                vReader.MoveToAttribute("DestList");
                                if (vReader.Value == null || vReader.Value.Length == 0)
                                {
                                    Console.WriteLine("DestList on line {0} is empty or null. This List will be skipped.", vReader.LineNumber.ToString());
                                    continue;
                                }
                                else
                                {
                                    destList = vReader.Value;
                                    try
                                    {
                                        // The table is created only on the first valid pair, so a
                                        // file with no usable entries makes the method return null
                                        // rather than an empty table.
                                        if (parsedListMappings == null)
                                            parsedListMappings = new Hashtable();

                                        // A repeated SourceList makes Add throw; the catch reports
                                        // it and keeps the first mapping.
                                        parsedListMappings.Add(sourceList, destList);

                                        ReplicatorWriteVerbose.WriteVerbose(String.Format("SourceList: {0,-20} DestList: {1,-20}", sourceList, destList));
                                    }
                                    catch
                                    {
                                        Console.WriteLine("Unable to add list mapping for SourceList: " + sourceList + ".");
                                    }
                                }
                            }
                        }
                    }
                }
                
            }
            catch
            {
                 // Errors reach the caller unchanged, and the finally block closes the reader
                 // either way.
                 throw;
            }
            finally
            {
                if(vReader != null)
                    vReader.Close();
            }

            return parsedListMappings;
        }
    }
}
