/*
 * Lists the WSS versions that the Replicator reports, one line per entry with its version,
 * friendly name and Supported value. It takes no arguments. It lazily creates its own Replicator
 * and caches the version collection; both are NonSerialized and are rebuilt on first access after
 * deserialization. Execute requires the system account and throws if the collection is null.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.PerformanceCounters;

namespace Lorvevex.Replicator.Jobs
{
    using System;

    [Serializable()]
    public class GetWSSVersions : IJob
    {
        // Fields
        [NonSerialized()]
        private Replicator _replicator;
        [NonSerialized()]
        private SupportedWSSVersionsCollection _supportedWSSVersionsCollection;

        #region Properties

        public GetWSSVersions()
        {
        }

        public string Name
        {
            get
            {
                return "Get Supported WSS Versions";
            }
        }

		public string Description
		{
			get
			{
				string result = "Get a list of supported WSS versions." + Environment.NewLine;
				result += Environment.NewLine;
				result = result + "Example:" + Environment.NewLine;
                result = result + "repadm -o GetWSSVersions" + Environment.NewLine;
						
				return result;
			}
		}
		
	    /// <summary>
	    /// Help and the job methods are virtual, so a subclass can replace them.
	    /// </summary>
	    public virtual string Help
		{
			get
			{
				string result = "No arguments." + Environment.NewLine + Environment.NewLine;
				return result;
			}
		}

        public Replicator Replicator
        {
            get
            {
                if (this._replicator == null)
                {
                    this._replicator = new Replicator();
                }
                return this._replicator;
            }
        }

		public SupportedWSSVersionsCollection SupportedWSSVersions
		{
		  get
		  {
			  if (this._supportedWSSVersionsCollection == null)
			  {
				  // Only a non-null collection is cached; a null result is fetched again on the
				  // next access.
				  this._supportedWSSVersionsCollection = this.Replicator.WSSVersions;
			 }
			 return this._supportedWSSVersionsCollection;
		  }
		}


        #endregion

        #region Functions
        public virtual string PreExecuteStatus()
		{
			return string.Empty;
		}


        /// <summary>
        /// Gets the supported WSS versions as defined in the replicator
        /// and dumps them to the console.
        /// </summary>
        public virtual void Execute()
        {
            #region Execute actions

            #region Environment Checks
            //current user is not the application pool user
            if(!this.Replicator.IsSystemAccount) {
                throw new Exception( "Current user does not have the required permissions. Please switch to the Application Pool Central Administration account and try again");
            }
            #endregion
            //Get Supported ersions and dump
            if (this.SupportedWSSVersions != null)
            {
                foreach (SupportedWSSVersion v in this.SupportedWSSVersions)
                {
                    // Version is padded to 11 and the friendly name to 50 characters,
                    // left-aligned, so the columns line up when values fit those widths.
                    System.Console.WriteLine(string.Format("{0,-11} - {1,-50} - {2}", v.Version, v.FriendlyName, v.Supported));
                }
            }
            else 
            {
                // A null collection is treated as an error rather than an empty list, so the job
                // fails instead of printing nothing.
                throw new Exception( "Unable to access supported WSS versions collection.");
            }

            #endregion
        }

        public virtual string PostExecuteStatus()
        {
            return string.Empty;
        }

        #endregion

        public Lorvevex.Replicator.IOutput Output
        {
            get;
            set;
        }
    }


}
