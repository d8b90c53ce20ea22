/*
 * Reads user mappings from the publish server that the Url resolves to. It can write all of them
 * to an XML file while echoing each to the console, or print a single mapping looked up by old
 * account name. The GetAll and GetUser properties record both a value and whether they were given,
 * and GetAll wins when both are set. After the account, Url and publish server checks, at least
 * one of them must have been given.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.PerformanceCounters;

namespace Lorvevex.Replicator.Jobs
{
    using System;
    using System.Xml;

    [Serializable()]
    public class GetUserMappings : MapBase
    {
        /// <summary>
        /// The *Set flags distinguish an argument that was never passed from one passed as false or
        /// empty.
        /// </summary>
        protected bool _getAllSet = false;
        protected bool _getAll = false;

        protected bool _getUserSet = false;
        protected String _oldUser;

        protected String _savepath;

        public GetUserMappings()
        {
        }

		#region map members

		public override string Name
		{
			get
			{
                return "Get User Mappings";
			}
		}

		public override string Description
		{
			get
			{
                string result = "Get user mappings by Web Application or individual user and save them to an XML file." + Environment.NewLine;

                result = result + "Url         - Enter a  Url to a Web Application." + Environment.NewLine;

                result = result + "GetAll      - Get all user mappings from the specified Web Application" + Environment.NewLine;
                result = result + "              and save them to an XML file specified by SavePath" + Environment.NewLine;
                result = result + "              parameter." + Environment.NewLine;

                result = result + "GetUser     - Get specific user mapping from specified Web Application" + Environment.NewLine;
                result = result + "              and display to the console." + Environment.NewLine;

                result = result + "SavePath    - The path of the XML file containing the user mappings" + Environment.NewLine;
                result = result + "              to be saved. Entering only a filename will save to the" + Environment.NewLine;
                result = result + "              current directory while entering a full path will save to" + Environment.NewLine;
                result = result + "              that location, which if doesn't exist, will be created." + Environment.NewLine;
                result += Environment.NewLine;

				result = result + "Example:" + Environment.NewLine;
                result = result + "repadm -o GetUserMappings -Url http://localwebapplication -GetAll True -SavePath C:\\UserMappings.xml" + Environment.NewLine;
						
				return result;
			}
		}

		public override string Help
		{
			get
			{
				string result = "Arguments:"+ Environment.NewLine;
                result = result + "\t-Url <Url>" + Environment.NewLine;
                result = result + "\t-GetAll <True> | -GetUser <Old User Account>" + Environment.NewLine;
                result = result + "\t[-SavePath <Path>]" + Environment.NewLine;
						
				return result;
			}
		}
        #endregion

        #region Properties
		public string GetAll
		{
            get { return _getAll.ToString(); }
            set 
            { 
                // Convert.ToBoolean accepts "True" or "false" in any case and returns false for
                // null; other text throws FormatException before _getAllSet is set.
                _getAll = Convert.ToBoolean(value);
                _getAllSet = true;
            }
		}

		public string GetUser
		{
            get { return _oldUser; }
            set 
            { 
                _oldUser = value;
                _getUserSet = true;
            }
		}

		public string SavePath
		{
			get{return this._savepath;}
			set{this._savepath = value;}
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
        /// Gets the user mappings for a web application and saves them to 
        /// an XML file or gets one user mapping based on user name and
        /// displays it to the command window.
        /// </summary>
        public override void Execute()
        {
            if (this.isValidEditionForUserRemapping)
            {
                #region Execute Actions

                #region Environment checks
                //current user is not the application pool user
                if (!this.Replicator.IsSystemAccount)  
				{
                    throw new Exception ("Current user does not have the required permissions. Please switch to the Application Pool Central Administration account and try again");
				}

                if (string.IsNullOrEmpty(_url))
				{
                    throw new Exception ("Url parameter is missing. Please try again.");
				}

                if (this.PublishServer == null)
				{
                    throw new Exception ("Url parameter is invalid. Please try again.");
				}

                if (!_getAllSet && !_getUserSet)
                {
                    throw new Exception ("Get parameter is missing. Please try again.");
                }
                #endregion

                // GetAll takes precedence, so GetUser is ignored whenever GetAll was passed, even
                // as False.
                if (_getAllSet)
                {
                    // An explicit False ends the job quietly, with no file written.
                    if (!_getAll)
                    {
                        System.Console.WriteLine("No user maps will be gathered.");
                        return;
                    }

                    UserMappingHelper helper = new UserMappingHelper();
                    // The helper's returned string, not _savepath itself, is the location the
                    // document is saved to.
                    string path = helper.IsValidPath(_savepath);

                    XmlDocument doc = new XmlDocument();
                    XmlElement elem = doc.CreateElement("UserMappings");

                    UserMappingsCollection userMaps = null;
                    try
                    {
                        // On failure the error text becomes the root element's content, so the
                        // saved file holds the message instead of User elements.
                        userMaps = this.PublishServer.UserMappings;
                    }
                    catch(Exception ex)
                    {
                        string exceptionMsg = "Unable to get user mappings for Publish Server: " + _url + ". ERROR:" + ex.ToString () + ".";
                        elem.InnerText = exceptionMsg; 
                        System.Console.WriteLine(exceptionMsg); 
                    }

                    if(userMaps != null)
                    {
                        // place all user mappings into an xml document
                        foreach (UserMapping um in userMaps)
                        {
                            XmlElement newElem = doc.CreateElement("User");

                            XmlAttribute oldUser = doc.CreateAttribute("OldUser");
                            oldUser.Value = um.OldUser;
                            newElem.Attributes.Append(oldUser);

                            XmlAttribute newUser = doc.CreateAttribute("NewUser");
                            newUser.Value = um.NewUser;
                            newElem.Attributes.Append(newUser);

                            // Each mapping becomes <User OldUser=".." NewUser=".."/> under
                            // <UserMappings>, the same attribute names AddUserMappings reads back.
                            elem.AppendChild(newElem);
                            System.Console.WriteLine(string.Format("OldUser: {0,-20} NewUser: {1,-20}", um.OldUser, um.NewUser));
                        }
                    }

                    // The root is attached only after it has been filled, so even an empty or
                    // failed read still saves a single UserMappings element.
                    doc.AppendChild(elem);

                    // save the xml document
                    try
                    {
                        // A save failure is only printed; the job does not throw and the console
                        // listing already written stands.
                        doc.Save(path);
                    }
                    catch(Exception ex)
                    {
                        string exceptionMsg = "Unable to save XML document. ERROR: " + ex.ToString () + ".";
                        System.Console.WriteLine(exceptionMsg); 
                    }
                }
                else if (_getUserSet)
                {
                    UserMappingHelper helper = new UserMappingHelper();

                    // GetUser can be set to null or empty, so it is checked here in addition to
                    // the username format check below.
                    if (string.IsNullOrEmpty(_oldUser))
                    {
                        throw new Exception ("OldUser parameter is missing. Please try again.");
                    }

                    if(!helper.IsValidUsername (_oldUser))
                    {
                        throw new Exception("OldUser parameter is invalid. Please try again.");
                    }

                    UserMapping um = null;
                    try
                    {
                        // A lookup exception is printed and leaves um null, so it also ends in the
                        // "does not exist" exception below.
                        um = this.PublishServer.GetUserMapping(_oldUser);
                    }
                    catch (Exception ex)
                    {
                        string exceptionMsg = "Unable to get user mapping for user. ERROR:" + ex.ToString() + ".";
                        System.Console.WriteLine(exceptionMsg); 
                    }

                    if (um != null)
                    {
                        System.Console.WriteLine(string.Format("OldUser: {0,-20} NewUser: {1,-20}", um.OldUser, um.NewUser));
                    }
                    else
                    {
                        throw new Exception ("OldUser specified does not exist. Please try again.");
                    }
                }
                #endregion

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
