/*
 * Prints the source-to-destination list mappings of the replication map that the base class
 * resolves. Execute does anything only when isValidEdtion is true. It first calls base.Execute,
 * then requires the system account and a MapFamily, and throws on either failure. It then prints
 * each list mapping, or a resource message when the map returns no mappings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.PerformanceCounters;

namespace Lorvevex.Replicator.Jobs
{
    using System;
    using System.Collections;

    [Serializable()]
    public class GetListMappings : MapBase
    {
        public GetListMappings()
        {
        }

		#region map members

		public override string Name
		{
			get
			{
                return "Get List Mappings";
			}
		}

		public override string Description
		{
			get
			{
                string result = "Get the lists remapped." + Environment.NewLine;
				result = result + "Url                   - Enter a Url to a Web Application, Site " + Environment.NewLine;
				result = result + "                        Collection or a Web Site." + Environment.NewLine;
				result = result + "MapFamily             - Only add list mappings for the Replication Map from the specified Map Family." + Environment.NewLine;
                result = result + "Type                  - Specify whether the Url is to a Web" + Environment.NewLine;
                result = result + "                        Application, Site Collection or a Web Site. If this " + Environment.NewLine;
                result = result + "                        parameter is missing the Url will be interpreted" + Environment.NewLine;
                result = result + "                        as a Web Site." + Environment.NewLine;
                result += Environment.NewLine;
				result = result + "Example:" + Environment.NewLine;
                result = result + "repadm -o GetListMappings -Url http://localwebapplication -Type SiteCollection" + Environment.NewLine;
						
				return result;
			}
		}

		public override string Help
		{
			get
			{
				string result = "Arguments:"+ Environment.NewLine;
                result = result + "\t\t-Url <Url>" + Environment.NewLine;
                result = result + "\t\t-MapFamily <Map Family Name>" + Environment.NewLine + Environment.NewLine;
				result = result + "\t\t[-Type <WebApplication|SiteCollection|WebSite>]" + Environment.NewLine;
						
				return result;
			}
		}
        #endregion

        /// <summary>
		/// Gets the status or prerequisites before executing the job.
		/// </summary>
		/// <returns></returns>
		public override string PreExecuteStatus()
		{
			return string.Empty;
		}

        /// <summary>
        /// This function will get the list mappings for a map.  
        /// </summary>
        public override void Execute()
        {
			if(this.isValidEdtion)
			{
				// The base implementation runs before the permission and MapFamily checks below,
				// so its effects happen even when one of those checks then throws.
				base.Execute ();
			
					//current user is not the application pool user
					if(!this.Replicator.IsSystemAccount)  
					{
                        throw new Exception(ResourceText.GetString("ERR_NOT_APP_POOL"));
					}


					// Only the empty string is rejected here; == compares string contents.
					if(this.MapFamily == String.Empty) 
					{
                        throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_MISSING"));
					}			

					// When no map is resolved nothing is printed and no exception is thrown.
					if (this.Map != null)
					{
						ListMappings listMaps = null;
						listMaps = this.Map.GetListMappings();

						if (listMaps != null)
						{
							// Loop through the collection of list mappings
							foreach(DictionaryEntry item in listMaps.ListMaps)
							{
								// {0,-20} left-aligns and pads to 20 characters; longer names are
								// printed in full, not cut.
								Console.WriteLine(string.Format("SourceList: {0,-20} DestList: {1,-20}", item.Key.ToString(), item.Value.ToString()));
							}
						}
						else
						{
                            Console.WriteLine(ResourceText.GetString ("ERR_NO_LIST_MAPPINGS") + Environment.NewLine);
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
    }
}
