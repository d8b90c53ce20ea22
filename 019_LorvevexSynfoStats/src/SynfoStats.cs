using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using System.Xml;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;
using System.Collections;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;

namespace Lorvevex.SynfoStats
{
	public class SynfoStats
	{
		#region Fields

		private String _styleSheet = null;
		private String _directory = null;
		private ZipWriter zipFiles;
		private bool _includeRepEvents = false;
		private int _numDays = -1;
		private List<string> externalFilesToAddToZip = null;

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a SynfoStats object and initializes the style sheet path and the
		/// working directory.
		/// </summary>
		/// <param name="x">String which represents the offset from the 
		/// website root so that we can find the style sheet.</param>
		/// <param name="dir">Directory in which to save output xml files and zip files</param>
		public SynfoStats(String x, String dir)
		{
			this._styleSheet = x;
			this._directory = dir;
			this.zipFiles = new ZipWriter();
		}

		#endregion

		#region Properties

		public bool IncludeRepEvents
		{
			get { return this._includeRepEvents; }
			set { this._includeRepEvents = value; }
		}

		public int NumberOfDays
		{
			get { return this._numDays; }
			set { this._numDays = value; }
		}


		#endregion

		#region Methods

		/// <summary>
		/// Creates two xml documents with the statistical data for SharePoint, .Net and the OS, then zips them up into a zip file along with the collected external files.
		/// </summary>
		public void GenerateSynfoStatsDocument()
		{
			XmlDocument xmlRepDoc = new XmlDocument();
			XmlDocument xmlConDoc = new XmlDocument();

			GenerateSynfoStatsData(ref xmlRepDoc, ref xmlConDoc);

			SaveXMLDoc(xmlRepDoc, xmlConDoc);
		}

		/// <summary>
		/// Saves the two xml files which encapsulate the stats data to the hard drive and then zips them up along with the collected external files.
		/// </summary>
		/// <param name="xmlRepDoc">The xml document containing the Replicator Stats Data.</param>
		/// <param name="xmlConDoc">The xml document containing the Connect Stats Data.</param>
		private void SaveXMLDoc(XmlDocument xmlRepDoc, XmlDocument xmlConDoc)
		{
			try
			{
				// The two reports are saved and zipped first; any failure here is rethrown as one
				// generic exception, so the original exception detail is lost to the caller.
				xmlRepDoc.Save(this._directory + "BrabefenReplicatorStats.xml");
				this.zipFiles.AddFile(_directory + "BrabefenReplicatorStats.xml", "BrabefenReplicatorStats.xml");
				xmlConDoc.Save(this._directory + "BrabefenConnectStats.xml");
				this.zipFiles.AddFile(_directory + "BrabefenConnectStats.xml", "BrabefenConnectStats.xml");
			}
			catch
			{
				throw new Exception("Unable to save XML documents. Check user write permissions and please try again");
			}
			if (externalFilesToAddToZip != null && externalFilesToAddToZip.Count > 0)
			{
				foreach (string fileLoc in externalFilesToAddToZip)
				{
					// A collected file that cannot be added is skipped so the rest of the archive
					// is still written.
					try
					{
						// The zip entry name is the part after the last backslash, so
						// "C:\temp\systeminfo.nfo" becomes "systeminfo.nfo"; two collected files
						// with the same leaf name get the same entry name.
						this.zipFiles.AddFile(fileLoc, fileLoc.Substring(fileLoc.LastIndexOf('\\') + 1));
					}
					catch
					{
						//Do nothing
					}
				}
			}
			// The archive is written before any deletion, so the source files must still exist on
			// disk until this call returns.
			this.zipFiles.ExecuteWrite(_directory);

			// The report files and every collected external file are deleted once the archive
			// exists, so the archive is the only output left behind.
			File.Delete(_directory + "BrabefenReplicatorStats.xml");
			File.Delete(_directory + "BrabefenConnectStats.xml");
			if (externalFilesToAddToZip != null && externalFilesToAddToZip.Count > 0)
			{
				foreach (string fileLoc in externalFilesToAddToZip)
				{
					// Delete runs without a try, so a locked or missing collected file throws here
					// after the archive has already been written.
					File.Delete(fileLoc);
				}
			}

		}

		/// <summary>
		/// Adds an external file (MOSS-Created) to the zip file.
		/// </summary>
		/// <param name="fileLocation">Where the file is on the disk.</param>
		public void addExtFilesToZip(string fileLocation)
		{
			// The list is created on the first call; until then it is null, and the save step
			// treats null and empty the same way.
			if (externalFilesToAddToZip == null)
			{
				externalFilesToAddToZip = new List<string>();
			}
			externalFilesToAddToZip.Add(fileLocation);
		}


		/// <summary>
		/// Generates all the Xml Stat data for SharePoint, .Net and the OS.
		/// </summary>
		/// <param name="xmlRepDoc">The xml document containing the Replicator Stats Data.</param>
		/// <param name="xmlConDoc">The xml document containing the Connect Stats Data.</param>
		private void GenerateSynfoStatsData(ref XmlDocument xmlRepDoc, ref XmlDocument xmlConDoc)
		{
			// Both root elements are created outside the try so the catch can still write the
			// error text into them and append them to their documents.
			XmlElement xmlSynfoStatsNode = xmlRepDoc.CreateElement("SynfoStats");
			XmlElement xmlSynfoStatsNodeCon = xmlConDoc.CreateElement("SynfoStats");
			try
			{
				// The style sheet path is the constructor value followed directly by
				// "synfostats.xslt", so it must end with its own separator; for example "styles/"
				// gives "styles/synfostats.xslt".
				string stylesheet = "type='text/xsl' href='" + this._styleSheet + "synfostats.xslt'";
				XmlProcessingInstruction pi = xmlRepDoc.CreateProcessingInstruction("xml-stylesheet", stylesheet);
				// The processing instruction is appended before the root element, which is what
				// places it ahead of the root when saved; only the replicator document gets it.
				xmlRepDoc.AppendChild(pi);

				DateTimeConversion convDateTime = new DateTimeConversion();
				XmlAttribute timeStamp = xmlRepDoc.CreateAttribute("DateTime");
				XmlAttribute timeStampCon = xmlConDoc.CreateAttribute("DateTime");
				timeStamp.Value = convDateTime.Conversion(DateTime.Now.ToUniversalTime());
				timeStampCon.Value = convDateTime.Conversion(DateTime.Now.ToUniversalTime());
				xmlSynfoStatsNode.Attributes.Append(timeStamp);
				xmlSynfoStatsNodeCon.Attributes.Append(timeStampCon);

				// Farm and local machine data go only into the replicator document; the connect
				// document receives only what the connect helper adds.
				processFarm(ref xmlRepDoc, ref xmlSynfoStatsNode);

				// The replicator and connect helpers each run in their own try, so a failure in
				// one does not stop the other, and their errors are dropped without any text in
				// the output.
				try
				{
					ReplicatorHelper repHelper = new ReplicatorHelper();
					repHelper.ProcessReplicator(ref xmlRepDoc, ref xmlSynfoStatsNode);
				}
				catch (Exception)
				{
					//Do nothing
				}
				try 
				{
					ConnectHelper conHelper = new ConnectHelper();
					// The connect helper receives the event and day settings from this object;
					// NumberOfDays is -1 unless a caller set it.
					conHelper.IncludeRepEvents = this.IncludeRepEvents;
					conHelper.NumberOfDays = this.NumberOfDays;
					conHelper.ProcessConnect(ref xmlConDoc, ref xmlSynfoStatsNodeCon);
				}
				catch (Exception)
				{
					//Do nothing
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process SynfoStats. ERROR:" + ex.ToString() + @".";
				xmlSynfoStatsNode.InnerText += errMessage;
				xmlSynfoStatsNodeCon.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			// The roots are appended last, even after an error, so each saved document always has
			// a SynfoStats root.
			xmlRepDoc.AppendChild(xmlSynfoStatsNode);
			xmlConDoc.AppendChild(xmlSynfoStatsNodeCon);
		}



		/// <summary>
		/// Generates the Xml portion containing the SharePoint Farm Information and quering the local machine for .Net and IIS information.
		/// </summary>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlSynfoStatsNode">The feed node from the document passed in.</param>
		private void processFarm(ref XmlDocument xmlDoc, ref XmlElement xmlSynfoStatsNode)
		{
			XmlElement xmlFarmNode = xmlDoc.CreateElement("SPFarm");
			try
			{
				SPFarm spFarm = null;
				try
				{
					spFarm = SPFarm.Local;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPFarm object. ERROR:" + ex.ToString() + @".";
					xmlFarmNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				// A null farm, meaning it could not be read, skips features, solutions and servers
				// but still tries the web service below.
				if (spFarm != null)
				{

					XmlAttribute confDB = xmlDoc.CreateAttribute("ConfigDatabaseName");
					XmlAttribute SPVersion = xmlDoc.CreateAttribute("SharePointVersion");
					confDB.Value = spFarm.DisplayName;
					SPVersion.Value = spFarm.BuildVersion.ToString(4);
					xmlFarmNode.Attributes.Append(confDB);
					xmlFarmNode.Attributes.Append(SPVersion);

					processFarmFeatures(spFarm, ref xmlDoc, ref xmlFarmNode);
					processSolutions(spFarm, ref xmlDoc, ref xmlFarmNode);
					processServers(spFarm, ref xmlDoc, ref xmlFarmNode);

				}

				SPWebService spWebService = null;
				try 
				{
					spWebService = SPWebService.ContentService;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPWebService object. ERROR:" + ex.ToString() + @".";
					xmlFarmNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spWebService != null)
				{
					processWebApplications(spWebService, ref xmlDoc, ref xmlFarmNode);
				}
			}
			catch (Exception ex)
			{
				// When farm processing throws, the local machine data is still collected under a
				// Servers/Server element so the report keeps that part.
				XmlElement xmlServersNode = xmlDoc.CreateElement("Servers");
				XmlElement xmlLocalServerNode = xmlDoc.CreateElement("Server");
				processLocal(ref xmlDoc, ref xmlLocalServerNode);
				xmlServersNode.AppendChild(xmlLocalServerNode);
				xmlFarmNode.AppendChild(xmlServersNode);
				string errMessage = @"Unable to process Farm. ERROR:" + ex.ToString() + @".";
				// The error text is added as its own text node, so the Servers element appended
				// just above is kept.
				xmlFarmNode.AppendChild(xmlDoc.CreateTextNode(errMessage));
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlSynfoStatsNode.AppendChild(xmlFarmNode);
		}


		/// <summary>
		/// Generates the Xml portion containing the SharePoint Farm Feature Collection Information .
		/// </summary>
		/// <param name="spFarm">The SPFarm object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlFarmNode">The Farm node from the document passed in.</param>
		private void processFarmFeatures(SPFarm spFarm, ref XmlDocument xmlDoc, ref XmlElement xmlFarmNode)
		{
			XmlElement xmlFarmFeaturesNode = xmlDoc.CreateElement("FarmFeatures");
			try
			{
				SPFeatureDefinitionCollection spFeatureDefinitionCollection = null;
				try
				{
					spFeatureDefinitionCollection = spFarm.FeatureDefinitions;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPFeatureDefinitionCollection object at Farm level. ERROR:" + ex.ToString() + @".";
					xmlFarmFeaturesNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spFeatureDefinitionCollection != null)
				{
					FarmFeature myFarmFeatures = new FarmFeature(spFeatureDefinitionCollection);
					DataTable dtFeatures = myFarmFeatures.ReturnFeatures;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtFeatures.Rows.Count.ToString();
					xmlFarmFeaturesNode.Attributes.Append(attrCount);
					foreach (DataRow rowFeature in dtFeatures.Rows)
					{
						XmlElement xmlFeatureNode = xmlDoc.CreateElement("Feature");
						foreach (DataColumn colFeature in dtFeatures.Columns)
						{
							XmlAttribute xmlFeatureAttr = xmlDoc.CreateAttribute(colFeature.ColumnName);
							xmlFeatureAttr.Value = rowFeature[colFeature.ColumnName].ToString();
							xmlFeatureNode.Attributes.Append(xmlFeatureAttr);
						}
						xmlFarmFeaturesNode.AppendChild(xmlFeatureNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process FarmFeatures. ERROR:" + ex.ToString() + @".";
				xmlFarmFeaturesNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlFarmNode.AppendChild(xmlFarmFeaturesNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the SharePoint Farm Solution Information.
		/// </summary>
		/// <param name="spFarm">The SPFarm object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlFarmNode">The Farm node from the document passed in.</param>
		private void processSolutions(SPFarm spFarm, ref XmlDocument xmlDoc, ref XmlElement xmlFarmNode)
		{
			XmlElement xmlSolutionsNode = xmlDoc.CreateElement("Solutions");
			try
			{
				SPSolutionCollection spSolutionCollection = null;
				try 
				{
					spSolutionCollection = spFarm.Solutions;
				}
				catch (Exception ex) 
				{
					string errMessage = @"Unable to access SPSolutionCollection object. ERROR:" + ex.ToString() + @".";
					xmlSolutionsNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spSolutionCollection != null)
				{
					Solutions mySolutions = new Solutions(spSolutionCollection);
					DataTable dtSolutions = mySolutions.ReturnSolutions;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtSolutions.Rows.Count.ToString();
					xmlSolutionsNode.Attributes.Append(attrCount);
					foreach (DataRow rowSolution in dtSolutions.Rows)
					{
						XmlElement xmlSolutionNode = xmlDoc.CreateElement("Solution");
						foreach (DataColumn colSolution in dtSolutions.Columns)
						{
							XmlAttribute xmlSolutionAttr = xmlDoc.CreateAttribute(colSolution.ColumnName);
							xmlSolutionAttr.Value = rowSolution[colSolution.ColumnName].ToString();
							xmlSolutionNode.Attributes.Append(xmlSolutionAttr);
						}
						xmlSolutionsNode.AppendChild(xmlSolutionNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process Solutions object. ERROR:" + ex.ToString() + @".";
				xmlSolutionsNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlFarmNode.AppendChild(xmlSolutionsNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the SharePoint Farm Server Information, including the services on each server and the local host information.
		/// </summary>
		/// <param name="spFarm">The SPFarm object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlFarmNode">The Farm node from the document passed in.</param>
		private void processServers(SPFarm spFarm, ref XmlDocument xmlDoc, ref XmlElement xmlFarmNode)
		{
			XmlElement xmlServersNode = xmlDoc.CreateElement("Servers");
			try
			{
				SPServerCollection spServerCollection = null;
				try
				{
					spServerCollection = spFarm.Servers;
				}
				catch (Exception ex) 
				{
					// If the server collection cannot be read, only the local machine is reported,
					// as one Server element.
					XmlElement xmlLocalServerNode = xmlDoc.CreateElement("Server");
					processLocal(ref xmlDoc, ref xmlLocalServerNode);
					xmlServersNode.AppendChild(xmlLocalServerNode);
					string errMessage = @"Unable to access SPServerCollection object. ERROR:" + ex.ToString() + @".";
					// The error text is added as its own text node, so the local Server element
					// appended just above is kept.
					xmlServersNode.AppendChild(xmlDoc.CreateTextNode(errMessage));
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				// farmName may stay null if the display name cannot be read; it is then passed on
				// to Servers as null.
				string farmName = null;
				try 
				{
					farmName = spFarm.DisplayName;
				}
				catch (Exception ex) 
				{
					string errMessage = @"Unable to access SPFarm.DisplayName object. ERROR:" + ex.ToString() + @".";
					xmlServersNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}

				if (spServerCollection != null)
				{
					Servers myServers = new Servers(spServerCollection, farmName);
					DataTable dtServers = myServers.ReturnServers;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					// This count is taken from the SharePoint collection, not from the table rows,
					// so the two can differ.
					attrCount.Value = spServerCollection.Count.ToString();
					xmlServersNode.Attributes.Append(attrCount);
					foreach (DataRow rowServer in dtServers.Rows)
					{
						XmlElement xmlServerNode = xmlDoc.CreateElement("Server");
						foreach (DataColumn colServer in dtServers.Columns)
						{
							// The Local column is used only to decide where local machine data
							// goes and is not written as an attribute.
							if (colServer.ColumnName != "Local")
							{
								XmlAttribute xmlServerAttr = xmlDoc.CreateAttribute(colServer.ColumnName);
								xmlServerAttr.Value = rowServer[colServer.ColumnName].ToString();
								xmlServerNode.Attributes.Append(xmlServerAttr);
							}
						}

						//Add the services running on the server node.
						XmlElement xmlServicesNode = xmlDoc.CreateElement("ServicesOnServer");
						xmlServerNode.AppendChild(xmlServicesNode);

						// The server is looked up again by the Name column, so that column must
						// hold a name the collection can resolve.
						foreach (SPServiceInstance myService in spServerCollection[rowServer["Name"].ToString()].ServiceInstances)
						{
							// Hidden service instances are left out of the report.
							if (myService.Hidden == false)
							{
								XmlElement xmlService = xmlDoc.CreateElement("Service");
								xmlServicesNode.AppendChild(xmlService);
								XmlAttribute xmlService_a_name = xmlDoc.CreateAttribute("Name");
								xmlService_a_name.Value = myService.TypeName;
								xmlService.Attributes.Append(xmlService_a_name);
								XmlAttribute xmlService_a_status = xmlDoc.CreateAttribute("Status");
								xmlService_a_status.Value = myService.Status.ToString();
								xmlService.Attributes.Append(xmlService_a_status);
							}
						}

						// Local machine data is added only under the row marked Local, which runs
						// msinfo32 and exports the event logs once per such row.
						if (Convert.ToBoolean(rowServer["Local"])) { processLocal(ref xmlDoc, ref xmlServerNode); }

						xmlServersNode.AppendChild(xmlServerNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process Servers. ERROR:" + ex.ToString() + @".";
				xmlServersNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlFarmNode.AppendChild(xmlServersNode);
		}


		/// <summary>
		/// Generates the Xml portion containing the SharePoint Farm Web Application Information.
		/// </summary>
		/// <param name="spWebService">The SPWebService object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlFarmNode">The Farm node from the document passed in.</param>
		private void processWebApplications(SPWebService spWebService, ref XmlDocument xmlDoc, ref XmlElement xmlFarmNode)
		{
			XmlElement xmlWebAppsNode = xmlDoc.CreateElement("WebApplications");
			try
			{
				SPWebApplicationCollection spWebAppCollection = null;
				try
				{
					spWebAppCollection = spWebService.WebApplications;
				}
				catch (Exception ex) 	
				{
					string errMessage = @"Unable to access SPWebApplicationCollection object. ERROR:" + ex.ToString() + @".";
					xmlWebAppsNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spWebAppCollection != null)
				{

					WebApps myWebApps = new WebApps(spWebAppCollection);
					DataTable dtWebApps = myWebApps.ReturnWebApps;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtWebApps.Rows.Count.ToString();
					xmlWebAppsNode.Attributes.Append(attrCount);
					foreach (DataRow rowWebApp in dtWebApps.Rows)
					{
						XmlElement xmlWebAppNode = xmlDoc.CreateElement("WebApp");
						foreach (DataColumn colWebApp in dtWebApps.Columns)
						{
							XmlAttribute xmlWebAppAttr = xmlDoc.CreateAttribute(colWebApp.ColumnName);
							xmlWebAppAttr.Value = rowWebApp[colWebApp.ColumnName].ToString();
							xmlWebAppNode.Attributes.Append(xmlWebAppAttr);
						}

						// Each web application is looked up again by the Name column for every
						// section, so that name must resolve in the collection.
						processWebApplicationFeatures(spWebAppCollection[rowWebApp["Name"].ToString()], ref xmlDoc, ref xmlWebAppNode);
						processWebApplicationAAMs(spWebAppCollection[rowWebApp["Name"].ToString()], ref xmlDoc, ref xmlWebAppNode);
						processSiteCollections(spWebAppCollection[rowWebApp["Name"].ToString()], ref xmlDoc, ref xmlWebAppNode);
						processContentDatabases(spWebAppCollection[rowWebApp["Name"].ToString()], ref xmlDoc, ref xmlWebAppNode);
						processJobDefinitions(spWebAppCollection[rowWebApp["Name"].ToString()], ref xmlDoc, ref xmlWebAppNode);

						xmlWebAppsNode.AppendChild(xmlWebAppNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process WebApplications. ERROR:" + ex.ToString() + @".";
				xmlWebAppsNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlFarmNode.AppendChild(xmlWebAppsNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the Web Application Feature Collection Information .
		/// </summary>
		/// <param name="spWebApp">The SPWebApplication object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlWebAppNode">The Web Application node from the document passed in.</param>
		private void processWebApplicationFeatures(SPWebApplication spWebApp, ref XmlDocument xmlDoc, ref XmlElement xmlWebAppNode)
		{
			XmlElement xmlWebAppFeaturesNode = xmlDoc.CreateElement("WebApplicationFeatures");
			try
			{
				SPFeatureCollection spFeatureCollection = null;
				try
				{
					spFeatureCollection = spWebApp.Features;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPFeatureCollection object at Web App level. ERROR:" + ex.ToString() + @".";
					xmlWebAppFeaturesNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spFeatureCollection != null)
				{
					Features myFarmFeatures = new Features(spFeatureCollection);
					DataTable dtFeatures = myFarmFeatures.ReturnFeatures;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtFeatures.Rows.Count.ToString();
					xmlWebAppFeaturesNode.Attributes.Append(attrCount);
					foreach (DataRow rowFeature in dtFeatures.Rows)
					{
						XmlElement xmlFeatureNode = xmlDoc.CreateElement("Feature");
						foreach (DataColumn colFeature in dtFeatures.Columns)
						{
							XmlAttribute xmlFeatureAttr = xmlDoc.CreateAttribute(colFeature.ColumnName);
							xmlFeatureAttr.Value = rowFeature[colFeature.ColumnName].ToString();
							xmlFeatureNode.Attributes.Append(xmlFeatureAttr);
						}
						xmlWebAppFeaturesNode.AppendChild(xmlFeatureNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process WebApplicationFeatures. ERROR:" + ex.ToString() + @".";
				xmlWebAppFeaturesNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlWebAppNode.AppendChild(xmlWebAppFeaturesNode);
		}

		/// <summary>
		///Generates the Xml portion containing the Web Application Alternate Access Map Collection Information .
		/// </summary>
		/// <param name="spWebApp">The SPWebApplication object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlWebAppNode">The Web Application node from the document passed in.</param>
		private void processWebApplicationAAMs(SPWebApplication spWebApp, ref XmlDocument xmlDoc, ref XmlElement xmlWebAppNode)
		{
			XmlElement xmlWebAppAAMsNode = xmlDoc.CreateElement("WebApplicationAAMs");
			try
			{
				SPAlternateUrlCollection spSPAlternateUrlCollection = null;
				try
				{
					spSPAlternateUrlCollection = spWebApp.AlternateUrls;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPAlternateUrlCollection object at Web App level. ERROR:" + ex.ToString() + @".";
					xmlWebAppAAMsNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spSPAlternateUrlCollection != null)
				{
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = spSPAlternateUrlCollection.Count.ToString();
					xmlWebAppAAMsNode.Attributes.Append(attrCount);
					foreach (SPAlternateUrl myURL in spSPAlternateUrlCollection)
					{
						XmlElement xmlURLNode = xmlDoc.CreateElement("AlternateUrl");
						// The URL zone name is used as the attribute name, so each AlternateUrl
						// element holds one attribute named after its zone.
						XmlAttribute xmlURLAttr = xmlDoc.CreateAttribute(myURL.UrlZone.ToString());
						xmlURLAttr.Value = myURL.IncomingUrl.ToString();
						xmlURLNode.Attributes.Append(xmlURLAttr);
						xmlWebAppAAMsNode.AppendChild(xmlURLNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process WebApplicationAAMs. ERROR:" + ex.ToString() + @".";
				xmlWebAppAAMsNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlWebAppNode.AppendChild(xmlWebAppAAMsNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the SharePoint Web Application's Site Collection Information .
		/// </summary>
		/// <param name="spWebApp">The SPWebApplication object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlWebAppNode">The Web Application node from the document passed in.</param>
		private void processSiteCollections(SPWebApplication spWebApp, ref XmlDocument xmlDoc, ref XmlElement xmlWebAppNode)
		{
			XmlElement xmlSiteCollectsNode = xmlDoc.CreateElement("SiteCollections");
			try
			{
				SPSiteCollection spSiteCollects = null;
				try
				{
					spSiteCollects = spWebApp.Sites;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPSiteCollection object. ERROR:" + ex.ToString() + @".";
					xmlSiteCollectsNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spSiteCollects != null)
				{
					SiteCollects mySiteCollects = new SiteCollects(spSiteCollects);
					DataTable dtSiteCollects = mySiteCollects.ReturnSiteCollects;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtSiteCollects.Rows.Count.ToString();
					xmlSiteCollectsNode.Attributes.Append(attrCount);
					foreach (DataRow rowSiteCollect in dtSiteCollects.Rows)
					{
						XmlElement xmlSiteCollectNode = xmlDoc.CreateElement("SiteCollection");
						foreach (DataColumn colSiteCollect in dtSiteCollects.Columns)
						{
							XmlAttribute xmlSiteCollectAttr = xmlDoc.CreateAttribute(colSiteCollect.ColumnName);
							xmlSiteCollectAttr.Value = rowSiteCollect[colSiteCollect.ColumnName].ToString();
							xmlSiteCollectNode.Attributes.Append(xmlSiteCollectAttr);
						}
						// The site collection is looked up by its ServerRelativeURL column and
						// disposed in the finally, so every SPSite opened here is released even if
						// a section throws.
						SPSite spSiteCollect = spSiteCollects[rowSiteCollect["ServerRelativeURL"].ToString()];
						try
						{
							processSiteCollectionFeatures(spSiteCollect, ref xmlDoc, ref xmlSiteCollectNode);
							processSites(spSiteCollect, ref xmlDoc, ref xmlSiteCollectNode);
						}
						finally
						{
							if (spSiteCollect != null) spSiteCollect.Dispose();
						}
						xmlSiteCollectsNode.AppendChild(xmlSiteCollectNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process SiteCollections. ERROR:" + ex.ToString() + @".";
				xmlSiteCollectsNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlWebAppNode.AppendChild(xmlSiteCollectsNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the Site Collection Feature Collection Information .
		/// </summary>
		/// <param name="spSiteCollect">The SPSite object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlSiteCollectNode">The Site Collect node from the document passed in.</param>
		private void processSiteCollectionFeatures(SPSite spSiteCollect, ref XmlDocument xmlDoc, ref XmlElement xmlSiteCollectNode)
		{
			XmlElement xmlSiteCollectFeaturesNode = xmlDoc.CreateElement("SiteCollectionFeatures");
			try
			{
				SPFeatureCollection spFeatureCollection = null;
				try
				{
					spFeatureCollection = spSiteCollect.Features;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPFeatureCollection object at Site Collect level. ERROR:" + ex.ToString() + @".";
					xmlSiteCollectFeaturesNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spFeatureCollection != null)
				{
					Features myFarmFeatures = new Features(spFeatureCollection);
					DataTable dtFeatures = myFarmFeatures.ReturnFeatures;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtFeatures.Rows.Count.ToString();
					xmlSiteCollectFeaturesNode.Attributes.Append(attrCount);
					foreach (DataRow rowFeature in dtFeatures.Rows)
					{
						XmlElement xmlFeatureNode = xmlDoc.CreateElement("Feature");
						foreach (DataColumn colFeature in dtFeatures.Columns)
						{
							XmlAttribute xmlFeatureAttr = xmlDoc.CreateAttribute(colFeature.ColumnName);
							xmlFeatureAttr.Value = rowFeature[colFeature.ColumnName].ToString();
							xmlFeatureNode.Attributes.Append(xmlFeatureAttr);
						}
						xmlSiteCollectFeaturesNode.AppendChild(xmlFeatureNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process SiteCollectionFeatures. ERROR:" + ex.ToString() + @".";
				xmlSiteCollectFeaturesNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlSiteCollectNode.AppendChild(xmlSiteCollectFeaturesNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the Site Information.
		/// </summary>
		/// <param name="spSiteCollect">The SPSite object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlSiteCollectNode">The Site Collection node from the document passed in.</param>
		private void processSites(SPSite spSiteCollect, ref XmlDocument xmlDoc, ref XmlElement xmlSiteCollectNode)
		{
			XmlElement xmlSitesNode = xmlDoc.CreateElement("Sites");
			try
			{
				SPWebCollection spWebCollection = null;
				try
				{
					spWebCollection = spSiteCollect.AllWebs;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPWebCollection object. ERROR:" + ex.ToString() + @".";
					xmlSitesNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spWebCollection != null)
				{
					Sites mySites = new Sites(spWebCollection);
					if (mySites != null)
					{
						DataTable dtSites = mySites.ReturnSites;
						XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
						attrCount.Value = dtSites.Rows.Count.ToString();
						xmlSitesNode.Attributes.Append(attrCount);
						foreach (DataRow rowSite in dtSites.Rows)
						{
							XmlElement xmlSiteNode = xmlDoc.CreateElement("Site");
							foreach (DataColumn colSite in dtSites.Columns)
							{
								XmlAttribute xmlSiteAttr = xmlDoc.CreateAttribute(colSite.ColumnName);
								xmlSiteAttr.Value = rowSite[colSite.ColumnName].ToString();
								xmlSiteNode.Attributes.Append(xmlSiteAttr);
							}
							// Each SPWeb taken from the collection is disposed after its features
							// are read, so open webs do not accumulate over large site
							// collections.
							SPWeb spSite = spWebCollection[rowSite["ServerRelativeURL"].ToString()];
							try
							{
								processSiteFeatures(spSite, ref xmlDoc, ref xmlSiteNode);
							}
							finally 
							{
								if (spSite != null) spSite.Dispose();
							}
							xmlSitesNode.AppendChild(xmlSiteNode);
						}
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process Sites. ERROR:" + ex.ToString() + @".";
				xmlSitesNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlSiteCollectNode.AppendChild(xmlSitesNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the Site Feature Collection Information .
		/// </summary>
		/// <param name="spSite">The SPWeb object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlSiteNode">The Site node from the document passed in.</param>
		private void processSiteFeatures(SPWeb spSite, ref XmlDocument xmlDoc, ref XmlElement xmlSiteNode)
		{
			XmlElement xmlSiteFeaturesNode = xmlDoc.CreateElement("SiteFeatures");
			try
			{
				SPFeatureCollection spFeatureCollection = null;
				try
				{
					spFeatureCollection = spSite.Features;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPFeatureCollection object at Site level. ERROR:" + ex.ToString() + @".";
					xmlSiteFeaturesNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spFeatureCollection != null)
				{
					Features myFarmFeatures = new Features(spFeatureCollection);
					DataTable dtFeatures = myFarmFeatures.ReturnFeatures;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					// This count comes from the SharePoint collection, not from the table rows as
					// in the other feature sections.
					attrCount.Value = spFeatureCollection.Count.ToString();
					xmlSiteFeaturesNode.Attributes.Append(attrCount);
					foreach (DataRow rowFeature in dtFeatures.Rows)
					{
						XmlElement xmlFeatureNode = xmlDoc.CreateElement("Feature");
						foreach (DataColumn colFeature in dtFeatures.Columns)
						{
							XmlAttribute xmlFeatureAttr = xmlDoc.CreateAttribute(colFeature.ColumnName);
							xmlFeatureAttr.Value = rowFeature[colFeature.ColumnName].ToString();
							xmlFeatureNode.Attributes.Append(xmlFeatureAttr);
						}
						xmlSiteFeaturesNode.AppendChild(xmlFeatureNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process SiteFeatures. ERROR:" + ex.ToString() + @".";
				xmlSiteFeaturesNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlSiteNode.AppendChild(xmlSiteFeaturesNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the Content Database  Information.
		/// </summary>
		/// <param name="spWebApp">The SPWebApplication object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlWebAppNode">The Web Application node from the document passed in.</param>
		private void processContentDatabases(SPWebApplication spWebApp, ref XmlDocument xmlDoc, ref XmlElement xmlWebAppNode)
		{
			XmlElement xmlContentDBsNode = xmlDoc.CreateElement("ContentDatabases");
			try
			{
				SPContentDatabaseCollection spContentDBCollection = null;
				try
				{
					spContentDBCollection = spWebApp.ContentDatabases;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPContentDatabaseCollection object. ERROR:" + ex.ToString() + @".";
					xmlContentDBsNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spContentDBCollection != null)
				{
					ContentDBs myContentDBs = new ContentDBs(spContentDBCollection);
					DataTable dtContentDBs = myContentDBs.ReturnContentDBs;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtContentDBs.Rows.Count.ToString();
					xmlContentDBsNode.Attributes.Append(attrCount);
					foreach (DataRow rowContentDB in dtContentDBs.Rows)
					{
						XmlElement xmlContentDBNode = xmlDoc.CreateElement("ContentDatabase");
						foreach (DataColumn colContentDB in dtContentDBs.Columns)
						{
							XmlAttribute xmlContentDBAttr = xmlDoc.CreateAttribute(colContentDB.ColumnName);
							xmlContentDBAttr.Value = rowContentDB[colContentDB.ColumnName].ToString();
							xmlContentDBNode.Attributes.Append(xmlContentDBAttr);
						}
						xmlContentDBsNode.AppendChild(xmlContentDBNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process ContentDatabases. ERROR:" + ex.ToString() + @".";
				xmlContentDBsNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlWebAppNode.AppendChild(xmlContentDBsNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the Job Definition Information.
		/// </summary>
		/// <param name="spWebApp">The SPWebApplication object returned by SharePoint.</param>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlWebAppNode">The Web Application node from the document passed in.</param>
		private void processJobDefinitions(SPWebApplication spWebApp, ref XmlDocument xmlDoc, ref XmlElement xmlWebAppNode)
		{
			XmlElement xmlJobDefsNode = xmlDoc.CreateElement("JobDefinitions");
			try
			{
				SPJobDefinitionCollection spJobDefinitionCollection = null;
				try
				{
					spJobDefinitionCollection = spWebApp.JobDefinitions;
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access SPJobDefinitionCollection object. ERROR:" + ex.ToString() + @".";
					xmlJobDefsNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (spJobDefinitionCollection != null)
				{
					JobDefinition myJobDefs = new JobDefinition(spJobDefinitionCollection);
					DataTable dtJobDefs = myJobDefs.ReturnJobDefs;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtJobDefs.Rows.Count.ToString();
					xmlJobDefsNode.Attributes.Append(attrCount);
					foreach (DataRow rowJobDef in dtJobDefs.Rows)
					{
						XmlElement xmlJobDefNode = xmlDoc.CreateElement("JobDefinition");
						foreach (DataColumn colJobDef in dtJobDefs.Columns)
						{
							XmlAttribute xmlJobDefAttr = xmlDoc.CreateAttribute(colJobDef.ColumnName);
							xmlJobDefAttr.Value = rowJobDef[colJobDef.ColumnName].ToString();
							xmlJobDefNode.Attributes.Append(xmlJobDefAttr);
						}
						xmlJobDefsNode.AppendChild(xmlJobDefNode);
					}
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process JobDefinitions. ERROR:" + ex.ToString() + @".";
				xmlJobDefsNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlWebAppNode.AppendChild(xmlJobDefsNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the local host information when read.
		/// </summary>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlServerNode">The Server node from the document passed in.</param>
		private void processLocal(ref XmlDocument xmlDoc, ref XmlElement xmlServerNode)
		{
			XmlElement xmlLocalSystemNode = xmlDoc.CreateElement("LocalSystemInfo");
			Process p = new Process();
			string systeminfoLoc = string.Empty;
			// The path separator is added only when the directory does not already end in a
			// backslash.
			if (this._directory.EndsWith("\\"))
			{
				systeminfoLoc = this._directory + @"systeminfo.nfo";
			}
			else
			{
				systeminfoLoc = this._directory + @"\" + @"systeminfo.nfo";
			}	
			// msinfo32 runs through cmd with the output path quoted, so a directory that contains
			// spaces still works.
			ProcessStartInfo si = new ProcessStartInfo("cmd.exe", @"/C msinfo32 /nfo """ + systeminfoLoc + @"""");
			si.WindowStyle = ProcessWindowStyle.Hidden;
			p.StartInfo = si;
			p.Start();
			// Waits at most 600000 ms, which is ten minutes; after that the code continues even if
			// msinfo32 is still writing.
			p.WaitForExit(600000);
			//If the file doesn't exist because of error, the zipFiles will be missing a file, but should continue processing.
			if (File.Exists(systeminfoLoc)) { addExtFilesToZip(systeminfoLoc); }

			//Process Windows Event Logs
			processEvents(ref xmlDoc, ref xmlLocalSystemNode);

			// Event logs are exported before the IIS, .NET and program sections, and they produce
			// files rather than XML nodes.
			processIISInfo(ref xmlDoc, ref xmlLocalSystemNode);

			processNET(ref xmlDoc, ref xmlLocalSystemNode);

			processApplications(ref xmlDoc, ref xmlLocalSystemNode);

			xmlServerNode.AppendChild(xmlLocalSystemNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the local host IIS Information.
		/// </summary>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="XmlLocalNode">The Local Node from the document passed in.</param>
		private void processIISInfo(ref XmlDocument xmlDoc, ref XmlElement XmlLocalNode)
		{
			XmlElement xmlIISInfoNode = xmlDoc.CreateElement("IISInfo");
			XmlElement xmlApplPoolsNode = xmlDoc.CreateElement("ApplicationPools");
			XmlElement xmlVirtSrvsNode = xmlDoc.CreateElement("VirtualServers");
			try
			{
				//IIS Version
				IISInfo IISVer = new IISInfo();
				XmlAttribute xmlIISVersion = xmlDoc.CreateAttribute("Version");
				xmlIISVersion.Value = IISVer.ReturnIISVersion;
				xmlIISInfoNode.Attributes.Append(xmlIISVersion);
				//Obtain Application Pools
				SPGlobalAdmin globalAdmin = null;
				try 
				{
					globalAdmin = new SPGlobalAdmin();
				} 
				catch (Exception ex) 
				{
					string errMessage = @"Unable to access SPGlobalAdmin object. ERROR:" + ex.ToString() + @".";
					xmlIISInfoNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (globalAdmin != null)
				{
					IDictionary myAppPools = null;
					try 
					{
						myAppPools = globalAdmin.ApplicationPools;
					}
					catch (Exception ex) 
					{
						string errMessage = @"Unable to access ApplicationPools object. ERROR:" + ex.ToString() + @".";
						xmlApplPoolsNode.InnerText += errMessage;
						Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
					}
					if (myAppPools != null)
					{
						IISInfo myIISAppPool = new IISInfo(myAppPools);
						DataTable dtIISAppPool = myIISAppPool.ReturnIISInfo;
						XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
						attrCount.Value = dtIISAppPool.Rows.Count.ToString();
						xmlApplPoolsNode.Attributes.Append(attrCount);
						foreach (DataRow rowIISAppPool in dtIISAppPool.Rows)
						{
							XmlElement xmlAppPoolNode = xmlDoc.CreateElement("ApplicationPool");
							foreach (DataColumn colIISAppPool in dtIISAppPool.Columns)
							{
								XmlAttribute xmlAppPoolAttr = xmlDoc.CreateAttribute(colIISAppPool.ColumnName);
								xmlAppPoolAttr.Value = rowIISAppPool[colIISAppPool.ColumnName].ToString();
								xmlAppPoolNode.Attributes.Append(xmlAppPoolAttr);
							}
							xmlApplPoolsNode.AppendChild(xmlAppPoolNode);
						}
					}
					//Obtain Virtual Servers
					SPVirtualServerCollection spVirtServers = null;
					try 
					{
						spVirtServers = globalAdmin.VirtualServers;
					}
					catch (Exception ex) 
					{
						string errMessage = @"Unable to access VirtualServers object. ERROR:" + ex.ToString() + @".";
						xmlVirtSrvsNode.InnerText += errMessage;
						Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
					}
					if (spVirtServers != null)
					{
						IISInfo myIISVirtSvr = new IISInfo(spVirtServers);
						DataTable dtIISVirtSrv = myIISVirtSvr.ReturnIISInfo;
						XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
						attrCount.Value = dtIISVirtSrv.Rows.Count.ToString();
						xmlVirtSrvsNode.Attributes.Append(attrCount);
						foreach (DataRow rowIISVirtSvr in dtIISVirtSrv.Rows)
						{
							XmlElement xmlVirtSrvNode = xmlDoc.CreateElement("VirtualServer");
							foreach (DataColumn colIISVirtSvr in dtIISVirtSrv.Columns)
							{
								XmlAttribute xmlVirtSrvAttr = xmlDoc.CreateAttribute(colIISVirtSvr.ColumnName);
								xmlVirtSrvAttr.Value = rowIISVirtSvr[colIISVirtSvr.ColumnName].ToString();
								xmlVirtSrvNode.Attributes.Append(xmlVirtSrvAttr);
							}
							// Each virtual server's web.config is zipped under a name built from
							// its description and port, for example "web.config WebApp Default
							// Port 80", so entries from different sites stay apart.
							string fileLoc = rowIISVirtSvr["SitePath"].ToString() + "\\web.config";
							if (File.Exists(fileLoc)) { zipFiles.AddFile(fileLoc, "web.config WebApp " + rowIISVirtSvr["Description"] + " Port " + rowIISVirtSvr["Port"].ToString()); }

							xmlVirtSrvsNode.AppendChild(xmlVirtSrvNode);
						}
					}
					// The admin object is closed only on the normal path; an exception above skips
					// this call.
					globalAdmin.Close();
				}
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process IISInfo. ERROR:" + ex.ToString() + @".";
				xmlIISInfoNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			// Both child nodes are appended even when empty or holding errors, so the IISInfo
			// layout stays the same in every report.
			xmlIISInfoNode.AppendChild(xmlApplPoolsNode);
 			xmlIISInfoNode.AppendChild(xmlVirtSrvsNode);
			XmlLocalNode.AppendChild(xmlIISInfoNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the local host .Net Information.
		/// </summary>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlLocalNode">The Local Node from the document passed in.</param>
		private void processNET(ref XmlDocument xmlDoc, ref XmlElement xmlLocalNode)
		{
			XmlElement xmlNETInfoNode = xmlDoc.CreateElement("NETInfo");
			try
			{
				XmlAttribute attrVersion = xmlDoc.CreateAttribute("Version");
				attrVersion.Value = System.Environment.Version.ToString(4);
				xmlNETInfoNode.Attributes.Append(attrVersion);
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process .NetInfo. ERROR:" + ex.ToString() + @".";
				xmlNETInfoNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlLocalNode.AppendChild(xmlNETInfoNode);
		}

		/// <summary>
		/// Generates the Xml portion containing the local host Application Information from the Add/Remove Program Registry listing.
		/// </summary>
		/// <param name="xmlDoc">The xml document containing the Replicator or Connect Stats Data.</param>
		/// <param name="xmlLocalNode">The Local Node from the document passed in.</param>
		private void processApplications(ref XmlDocument xmlDoc, ref XmlElement xmlLocalNode)
		{
			XmlElement xmlApplicationsNode = xmlDoc.CreateElement("InstalledApplications");
			try
			{
				RegistryKey RegKeyApps = null;
				string RegKeyAppsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
				try
				{
					RegKeyApps = Registry.LocalMachine.OpenSubKey(RegKeyAppsPath, false);
				}
				catch (Exception ex)
				{
					string errMessage = @"Unable to access RegistryKey object. ERROR:" + ex.ToString() + @".";
					xmlApplicationsNode.InnerText += errMessage;
					Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
				}
				if (RegKeyApps != null)
				{
					ApplicationManager myApplications = new ApplicationManager(RegKeyApps);
					DataTable dtApplications = myApplications.ReturnApplications;
					XmlAttribute attrCount = xmlDoc.CreateAttribute("Count");
					attrCount.Value = dtApplications.Rows.Count.ToString();
					xmlApplicationsNode.Attributes.Append(attrCount);
					foreach (DataRow rowApplication in dtApplications.Rows)
					{
						XmlElement xmlApplicationNode = xmlDoc.CreateElement("Application");
						foreach (DataColumn colApplication in dtApplications.Columns)
						{
							XmlAttribute xmlApplicationAttr = xmlDoc.CreateAttribute(colApplication.ColumnName);
							xmlApplicationAttr.Value = rowApplication[colApplication.ColumnName].ToString();
							xmlApplicationNode.Attributes.Append(xmlApplicationAttr);
						}
						xmlApplicationsNode.AppendChild(xmlApplicationNode);
					}
				}
				// When the key could not be opened it is null here, so this call throws and the
				// outer catch records the error.
				RegKeyApps.Close();
			}
			catch (Exception ex)
			{
				string errMessage = @"Unable to process Applications. ERROR:" + ex.ToString() + @".";
				xmlApplicationsNode.InnerText += errMessage;
				Console.WriteLine(Environment.NewLine + errMessage + Environment.NewLine);
			}
			xmlLocalNode.AppendChild(xmlApplicationsNode);
		}

		/// <summary>
		/// Only files are produced here; the XML parameters are not used.
		/// </summary>
		private void processEvents(ref XmlDocument xmlDoc, ref XmlElement xmlLocalNode)
		{
			//Systems Events
			processEventLog("Application");
			//Brabefen Replicator Events
			processEventLog("Brabefen Replicator");
		}

		private void processEventLog(string logName)
		{
			// A backslash is always inserted, so a directory that already ends in one gives a
			// doubled separator, which Windows paths accept.
			string fileLoc = this._directory + @"\" + logName + @"LogArchive.evtx";
			try
			{
				EventLogSession session = new EventLogSession();
				// Export the log to a file on disk.
				session.ExportLogAndMessages(logName, PathType.LogName, "*", fileLoc, false, CultureInfo.CurrentCulture);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error exporting event log: " + e.Message);
				Console.WriteLine();
			}
			// Only an export that actually produced a file is queued for the archive.
			if (File.Exists(fileLoc)) { addExtFilesToZip(fileLoc); }
		}

		#endregion


	}
}
