/*
 * Reads an XML file of old and new account pairs and registers each pair as a user mapping on the
 * publish server that the Url resolves to. Execute checks, in order, the edition, the system
 * account, the Url, the publish server, the load path, that the file exists and that it passes the
 * helper's schema check, and throws on the first that fails. Only after all of these pass does it
 * stream the file with an XmlTextReader. Each element with attributes yields at most one mapping,
 * and any bad or failing pair is logged and skipped without stopping the loop.
 */
using System;
using System.Text;
using Lorvevex.Replicator;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Jobs
{
    using System;
    using System.IO;
    using System.Xml;

    [Serializable()]
    public class AddUserMappings : MapBase
    {
        // Fields
        protected string _loadpath;
        /// <summary>
        /// When true, each account keeps only the segment after its first backslash, e.g.
        /// "CORP\jdoe" becomes "jdoe"; a name with no backslash is left as is.
        /// </summary>
        protected bool _stripDomain;
        public AddUserMappings()
        {
        }

		#region map members

		public override string Name
		{
			get
			{
                return "Add User Mappings";
			}
		}

		public override string Description
		{
			get
			{
                string result = "Add a list of user accounts to be remapped by Replicator." + Environment.NewLine;

                result = result + "Url         - The Url of a Web Application." + Environment.NewLine;
                result = result + "LoadPath    - The full path for the XML file containing the old and" + Environment.NewLine;
                result = result + "              new user accounts." + Environment.NewLine;
                result = result + "StripDomain - Strip the domain name from user account when importing." + Environment.NewLine;
                result += Environment.NewLine;

				result = result + "Example:" + Environment.NewLine;
                result = result + "repadm -o AddUserMappings -Url http://localwebapplication -LoadPath C:\\UserRemapping.xml" + Environment.NewLine;
						
				return result;
			}
		}

		public override string Help
		{
			get
			{
				string result = "Arguments:"+ Environment.NewLine;
                result = result + "\t-Url <Url>" + Environment.NewLine;
                result = result + "\t-LoadPath <Path>" + Environment.NewLine;
                result = result + "\t[-StripDomain]" + Environment.NewLine + Environment.NewLine;

                result = result + "Example XML:" + Environment.NewLine;
                result = result + "\t<UserRemapping>" + Environment.NewLine;
                result = result + "\t\t<User OldUser=\"SourceUserAccount\" NewUser=\"TargetUserAccount\"/>" + Environment.NewLine;
                result = result + "\t</UserRemapping>" + Environment.NewLine;
						
				return result;
			}
		}
        #endregion

        #region Properties
        public string LoadPath
        {
            get { return _loadpath; }
            set { _loadpath = value; }
        }

        public bool StripDomain
        {
            get { return _stripDomain; }
            set { _stripDomain = value; }
        }
        #endregion

        #region Functions

        /// <summary>
		/// Gets the status or prerequisites before executing the job.
		/// </summary>
		/// <returns></returns>
		public override string PreExecuteStatus()
		{
			return string.Empty;
		}

        /// <summary>
        /// This function will Add a user mapping
        /// to a particular web application in the Replicator.  
        /// </summary>
        public override void Execute()
        {
			if(this.isValidEditionForUserRemapping)
			{
			
					XmlTextReader xmlFile = null;
					try 
					{
					    UserMappingHelper helper = new UserMappingHelper();
					    // A relative path is resolved against the process's current directory
					    // before the existence check, e.g. "map.xml" run from C:\work becomes
					    // C:\work\map.xml.
					    if (!string.IsNullOrEmpty(_loadpath) && !Path.IsPathRooted(_loadpath)) {
						    _loadpath = Path.Combine(Directory.GetCurrentDirectory(), _loadpath);
					    }
					    //current user is not the application pool user
					    if (!this.Replicator.IsSystemAccount) {
						    throw new Exception("Current user does not have the required permissions. Please switch to the Application Pool Central Administration account and try again");
					    }
					    
					    if (String.IsNullOrEmpty(_url)) {
						    throw new Exception ("Url parameter is missing. Please try again.");
					    }
					    // A null PublishServer means the Url did not resolve, so that case is
					    // reported as an invalid Url rather than a missing one.
					    if (this.PublishServer == null) {
						    throw new Exception ("Url parameter is invalid. Please try again.");
					    }

					    
					    
					    if (string.IsNullOrEmpty(_loadpath))
					    {
                            throw new Exception(ResourceText.GetString("ERR_LOAD_PATH_MISSING"));
					    }

					    if (!File.Exists(_loadpath))
					    {
                            throw new Exception(ResourceText.GetString("ERR_FILE_NOT_FOUND2"));
					    }

					    // The whole file is validated before any mapping is added, so a schema
					    // error adds nothing; ErrorMsg carries the helper's reason.
					    if (!helper.IsValidXML(_loadpath))
					    {
						    throw new Exception ("File is not valid based on schema. Please try again. ERROR: " + helper.ErrorMsg);
					    }
    				
					    // read the XML file for user mappings to add
					    try
					    {
						    xmlFile = new XmlTextReader(_loadpath);
						    // With no resolver, the reader does not fetch external DTDs or
						    // entities that the file refers to.
						    xmlFile.XmlResolver = null;
					    }
					    catch(Exception ex)
					    {
						    // The original exception is not kept as an inner exception; its full
						    // text is folded into the new message instead.
						    string exceptionMsg = "Unable to access XmlTextReader object. ERROR:" + ex.ToString () + ".";
						    throw new Exception(exceptionMsg);
					    }		
    				
					    if (xmlFile != null)
					    {
						    string oldUser = "";
						    string newUser = "";

						    // Parse the file and display each of the nodes.
						    while (xmlFile.Read())
						    {
							    XmlNodeType nType = xmlFile.NodeType;
                                #region node type evaluation
							    // Any element with attributes is treated as a user entry whatever
							    // its name; the attribute-less root element falls through
							    // untouched.
							    if (nType == XmlNodeType.Element)
							    {
								    if(xmlFile.HasAttributes)
								    {						
									    // If OldUser is absent, MoveToAttribute leaves the reader
									    // on the element, whose Value is empty, so a missing
									    // attribute is reported as an empty one.
									    xmlFile.MoveToAttribute("OldUser");
									    if(String.IsNullOrEmpty(xmlFile.Value))
									    {
                                            Output.WriteVerbose("OldUser account on line {0} is empty or null. This user will be skipped.", xmlFile.LineNumber.ToString());
									    }
									    else if (!helper.IsValidUsername(xmlFile.Value))
									    {
                                            Output.WriteVerbose("OldUser account on line {0} is invalid. This user will be skipped.", xmlFile.LineNumber.ToString());
									    }
									    else
									    {
										    oldUser = xmlFile.Value;
										    
										    // NewUser is only examined once OldUser has passed
										    // both checks; a pair is skipped on the first bad
										    // account.
										    xmlFile.MoveToAttribute("NewUser");
										    if(String.IsNullOrEmpty(xmlFile.Value))
										    {
                                                Output.WriteVerbose("NewUser account on line {0} is empty or null. This user will be skipped.", xmlFile.LineNumber.ToString());
										    }
										    else if (!helper.IsValidUsername(xmlFile.Value))
										    {
                                                Output.WriteVerbose("NewUser account on line {0} is invalid. This user will be skipped.", xmlFile.LineNumber.ToString());
										    }
										    else
										    {
											    newUser = xmlFile.Value;
											    // add map
											    try
											    {
                                                    string before = oldUser;
                                                    string after = newUser;
                                                    // Stripping is applied to local copies, so oldUser
                                                    // and newUser keep the full names for the failure
                                                    // message below.
                                                    if (StripDomain)
                                                    {
                                                        string[] parts = before.Split(new char[] { '\\' });
                                                        string[] parts2 = after.Split(new char[] { '\\' });
                                                        if (parts.Length > 1) {
                                                            before = parts[1];
                                                        }
                                                        if (parts2.Length > 1) {
                                                            after = parts2[1];
                                                        }

                                                    }
                                                    // The stripped names are what get stored and echoed,
                                                    // e.g. "CORP\jdoe" to "NEWCORP\jdoe" is added as
                                                    // "jdoe" to "jdoe" when StripDomain is set.
                                                    this.PublishServer.AddUserMapping(before, after);
                                                    Output.WriteVerbose("OldUser: {0,-20} NewUser: {1,-20}", before, after);
											    }
											    catch
											    {
                                                    // Any exception from one mapping is swallowed here
                                                    // so the remaining elements are still processed; the
                                                    // message shows the unstripped old account.
                                                    Output.WriteVerbose("Unable to add user mapping for OldUser account: " + oldUser+ ".");
											    }
										    }
									    }
								    }
							    }

                                #endregion
						    }

                            // Printed once after the whole file has been read, however many
                            // mappings were added or skipped.
                            Output.WriteVerbose(string.Format("For these settings to work User Remapping Table must be enabled on web application, {0}.", this.PublishServer.Name));
					    }

					}
					finally
					{
						// Close the XmlTextReader.
						if (xmlFile != null)
						{
							// Also runs when a validation step threw before the reader was
							// created, hence the null check.
							xmlFile.Close();
						}
					}

				}
			
        }

        /// <summary>
        /// Gets the status after executing the job.
        /// </summary>
        /// <returns></returns>
        public override string PostExecuteStatus()
        {
            return string.Empty;
        }

        #endregion

    }


}
