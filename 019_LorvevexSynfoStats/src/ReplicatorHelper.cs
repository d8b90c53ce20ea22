/*
 * Writes the state of a Replicator add-on into an XML document as a Lorvevex/Replicator subtree.
 * The subtree holds the supported WSS versions, then each publish server with its servers. Under
 * each server there is one element per performance counter type, with that counter's row values as
 * attributes. Each collection is fetched in its own try; on failure, the exception text goes into
 * the InnerText of the element meant to hold it and is also written to the console, and the walk
 * moves on. Elements are built bottom-up, and each is appended to its parent only after its
 * children are complete.
 */
using System;
using System.Data;
using System.Xml;
using Lorvevex.Replicator;
using Lorvevex.Replicator.PerformanceCounters;

namespace Lorvevex.SynfoStats
{
	/// <summary>
	/// Holds no state; every call builds a fresh subtree from a newly created Replicator.
	/// </summary>
	public class ReplicatorHelper
	{


		/// <summary>
		/// Both parameters are passed by ref but never reassigned, so the caller's references stay
		/// as they were. The new Lorvevex element is always appended under xmlSynfoStatsNode, even
		/// when the add-on cannot be reached.
		/// </summary>
		public void ProcessReplicator(ref XmlDocument xmlDoc, ref XmlElement xmlSynfoStatsNode )
		{

			XmlElement xmlLorvevexNode = xmlDoc.CreateElement("Lorvevex"); 

			//<Replicator>
			XmlElement xmlReplicatorNode = xmlDoc.CreateElement("Replicator"); 

			Replicator.Replicator o_Replicator = null;
			try
			{ 
				// If construction fails, everything else is skipped: the Replicator element then
				// holds only the error text and has no Version attribute.
				o_Replicator = new Replicator.Replicator();
			}
			catch(Exception e)
			{
				string s = "Unable to access Replicator object. ERROR:" + e.ToString() + "." ;
				xmlReplicatorNode.InnerText += s;				
				Console.WriteLine(Environment.NewLine + s + Environment.NewLine);
			}
			if (o_Replicator != null)
			{



				//Version attribute
				XmlAttribute VersionAttribute = xmlDoc.CreateAttribute("Version"); 
				// ToString(4) needs a Version with build and revision set and throws
				// ArgumentException otherwise; this line is outside any try, so that exception
				// leaves ProcessReplicator.
				VersionAttribute.Value = o_Replicator.Version.ToString(4);
				xmlReplicatorNode.Attributes.Append(VersionAttribute); 

				
				//<SupportedWSSVersions>
				XmlElement xmlWSSVersionCollectionNode = xmlDoc.CreateElement("SupportedWSSVersions");
				SupportedWSSVersionsCollection o_SupportedWSSVersionsCollection = null;
				try 
				{
					o_SupportedWSSVersionsCollection = o_Replicator.WSSVersions;
				}
				catch(Exception e)
				{
					string s = "Unable to access SupportedWSSVersionsCollection object. ERROR:" + e.ToString() + "." ;
					xmlWSSVersionCollectionNode.InnerText += s;				
					Console.WriteLine(Environment.NewLine + s + Environment.NewLine);
				}
				if (o_SupportedWSSVersionsCollection != null)
				{
					
					
					//Count attribute
					XmlAttribute CountAttribute = xmlDoc.CreateAttribute("Count"); 
					CountAttribute.Value = o_SupportedWSSVersionsCollection.Count.ToString();
					xmlWSSVersionCollectionNode.Attributes.Append(CountAttribute); 
					
					//<WSSVersions>
					foreach (SupportedWSSVersion o_SupportedWSSVersion in o_SupportedWSSVersionsCollection)
					{				
						// Each supported version becomes an empty WSSVersion element that carries
						// only attributes.
						XmlElement xmlWSSVersionNode = xmlDoc.CreateElement("WSSVersion"); 

						//Version attribute
						XmlAttribute VersionAttribute_1 = xmlDoc.CreateAttribute("Version"); 
						VersionAttribute_1.Value = o_SupportedWSSVersion.Version.ToString();
						xmlWSSVersionNode.Attributes.Append(VersionAttribute_1); 

						//FriendlyName attribute
						XmlAttribute FriendlyNameAttribute = xmlDoc.CreateAttribute("FriendlyName"); 
						FriendlyNameAttribute.Value = o_SupportedWSSVersion.FriendlyName.ToString();
						xmlWSSVersionNode.Attributes.Append(FriendlyNameAttribute); 

						//Supported attribute
						XmlAttribute SupportedAttribute = xmlDoc.CreateAttribute("Supported"); 
						SupportedAttribute.Value = o_SupportedWSSVersion.Supported.ToString();
						xmlWSSVersionNode.Attributes.Append(SupportedAttribute); 

						xmlWSSVersionCollectionNode.AppendChild(xmlWSSVersionNode); 
					}
					// This append sits inside the null check, so when WSSVersions fails, the
					// element holding the error text is not attached and the message appears only
					// on the console.
					xmlReplicatorNode.AppendChild(xmlWSSVersionCollectionNode); 
				}
				

				//<PublishServers>
				XmlElement xmlPublishServerCollectionNode = xmlDoc.CreateElement("PublishServers");
				PublishServerCollection o_PublishServerCollection = null;
				try 
				{
					o_PublishServerCollection = o_Replicator.PublishServers;
				}
				catch(Exception e)
				{
					string s = "Unable to access PublishServerCollection object. ERROR:" + e.ToString() + "." ;
					xmlPublishServerCollectionNode.InnerText += s;				
					Console.WriteLine(Environment.NewLine + s + Environment.NewLine);
				}
				if (o_PublishServerCollection != null)
				{
					//Count attribute
					XmlAttribute CountAttribute = xmlDoc.CreateAttribute("Count"); 
					CountAttribute.Value = o_PublishServerCollection.Count.ToString();
					xmlPublishServerCollectionNode.Attributes.Append(CountAttribute); 

					//<PublishServer>
					foreach (PublishServer o_PublishServer in o_PublishServerCollection)
					{
						XmlElement xmlPublishServerNode = xmlDoc.CreateElement("PublishServer");
						PublishServer o_PublishServerLocal = null;
						try 
						{
							o_PublishServerLocal = o_PublishServer;
						}
						catch(Exception e)
						{
							string s = "Unable to access PublishServer object. ERROR:" + e.ToString() + "." ;
							xmlPublishServerNode.InnerText += s;				
							Console.WriteLine(Environment.NewLine + s + Environment.NewLine);
						}
						if (o_PublishServerLocal != null)
						{
							
							//URL attribute
							XmlAttribute URLAttribute = xmlDoc.CreateAttribute("URL"); 
							URLAttribute.Value = o_PublishServerLocal.Url.ToString();
							xmlPublishServerNode.Attributes.Append(URLAttribute); 

							//<Servers>
							XmlElement xmlServerCollectionNode = xmlDoc.CreateElement("Servers");
							ServerCollection o_ServerCollect = null;
							try 
							{
								o_ServerCollect = o_PublishServerLocal.Servers;
							}
							catch(Exception e)
							{
								string s = "Unable to access ServerCollection object. ERROR:" + e.ToString() + "." ;
								xmlServerCollectionNode.InnerText += s;				
								Console.WriteLine(Environment.NewLine + s + Environment.NewLine);
							}
							if (o_ServerCollect != null)
							{
								
								//Count attribute
								XmlAttribute CountAttribute_1 = xmlDoc.CreateAttribute("Count"); 
								CountAttribute_1.Value = o_ServerCollect.Count.ToString();
								xmlServerCollectionNode.Attributes.Append(CountAttribute_1); 


								//<Server>
								foreach (Server o_Server in o_ServerCollect)
								{
									XmlElement xmlServerNode = xmlDoc.CreateElement("Server");
									Server o_ServerLocal = null;
									try 
									{
										o_ServerLocal = o_Server;
									}
									catch(Exception e)
									{
										string s = "Unable to access Server object. ERROR:" + e.ToString() + "." ;
										xmlServerNode.InnerText += s;				
										Console.WriteLine(Environment.NewLine + s + Environment.NewLine);
									}
									if (o_ServerLocal != null)
									{


										//Name attribute
										XmlAttribute NameAttribute = xmlDoc.CreateAttribute("Name"); 
										NameAttribute.Value = o_ServerLocal.Name.ToString();
										xmlServerNode.Attributes.Append(NameAttribute); 

										
										//<PerformanceCounters>
										XmlElement xmlPerformanceCountersNode = xmlDoc.CreateElement("PerformanceCounters");

										foreach (Replicator.PerformanceCounters.PerformanceCounterTypes o_PerformanceCounterType in  Enum.GetValues(typeof(Replicator.PerformanceCounters.PerformanceCounterTypes)))
										{
											// A counter is built for every value of
											// PerformanceCounterTypes, keyed by the server's
											// ServerID and PublishServerID, so adding an enum
											// member adds an element under every Server without
											// changing this loop.
											PerformanceCounter o_PerformanceCounter =  new PerformanceCounter(o_ServerLocal.ServerID , o_ServerLocal.PublishServerID , o_PerformanceCounterType);

											DataRow o_PerformanceCounterRow = o_PerformanceCounter.PerformanceCounterRow;

											// The element name is the enum member's name, so those
											// names must remain valid XML names.
											XmlElement xmlPerformanceCounterNode = xmlDoc.CreateElement(o_PerformanceCounterType.ToString());

											// Each column of the row's table becomes one attribute
											// named after that column, and a value that cannot be
											// read becomes an empty string rather than dropping
											// the attribute. For columns Total and Rate holding 5
											// and 0.5, the element gets Total="5" Rate="0.5".
											for(int x=0; x<o_PerformanceCounterRow.Table.Columns.Count; x++)
											{
												DataColumn o_PerformanceCounterColumn = o_PerformanceCounterRow.Table.Columns[x]; 
												string d = "";
												try
												{
													d =  o_PerformanceCounterRow[o_PerformanceCounterColumn].ToString();
												}
												catch
												{}

												//Attributes
												XmlAttribute xmlAttributeNode = xmlDoc.CreateAttribute(o_PerformanceCounterColumn.ColumnName.ToString()); 
												xmlAttributeNode.Value = d;
												xmlPerformanceCounterNode.Attributes.Append(xmlAttributeNode); 
											}
											xmlPerformanceCountersNode.AppendChild(xmlPerformanceCounterNode); 
										}
										xmlServerNode.AppendChild(xmlPerformanceCountersNode); 
									}
									// This append runs even when the Server object was null, so
									// each enumerated item yields one Server element, possibly
									// empty.
									xmlServerCollectionNode.AppendChild(xmlServerNode); 
								}
							}
							xmlPublishServerNode.AppendChild(xmlServerCollectionNode); 
						}
						xmlPublishServerCollectionNode.AppendChild(xmlPublishServerNode); 
					}					
				}
				// Unlike SupportedWSSVersions, PublishServers is attached whether or not its
				// collection was read, so any error text it holds ends up in the XML.
				xmlReplicatorNode.AppendChild(xmlPublishServerCollectionNode); 

			}
			xmlLorvevexNode.AppendChild(xmlReplicatorNode); 


			xmlSynfoStatsNode.AppendChild(xmlLorvevexNode); 

		}
	}
}
