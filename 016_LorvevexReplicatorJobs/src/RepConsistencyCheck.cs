using System;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.Jobs
{
	[Serializable()]
	public class RepConsistencyCheck : IJob
	{
		protected bool _forceFix = false;
		protected bool _fix = false;
		/// <summary>
		/// Timeout passed to the consistency check, 3600 by default; TimeOut is set from a string
		/// through Convert.ToInt32.
		/// </summary>
		protected int _timeOut = 3600;

		public RepConsistencyCheck()
		{
		}

		/// <summary>
		/// The name of the job.
		/// </summary>
		public string Name
		{
			get{ return "Replicator DB Consistency Check";}
		}
		
		/// <summary>
		/// The description of the job.
		/// </summary>
		public string Description
		{
			get
			{
				string strHelp  = "Checks the consistency of the Replicator Databases." + Environment.NewLine  + Environment.NewLine;
				strHelp = strHelp + "Fix          - Corrects detected consistency issues." + Environment.NewLine;

				return strHelp;
			}
		}
		
		/// <summary>
		/// Detailed help on the build-in options for the job.
		/// </summary>
		public virtual string Help
		{
			get
			{
				string strHelp = "Arguments:" + Environment.NewLine;
                strHelp = strHelp + "\t\t-Fix" + Environment.NewLine;

				return strHelp;
			}
		}

		/// <summary>
		/// ForceFix is passed to the check alongside Fix, but Help does not list it.
		/// </summary>
		public bool ForceFix
		{
			get 
			{ 
				return this._forceFix;
			}
			set { this._forceFix = value; }
		}

		public bool Fix
		{
			get 
			{ 
				return this._fix;
			}
			set { this._fix = value; }
		}

		public string TimeOut
		{
			get 
			{ 
				return this._timeOut.ToString();
			}
			set { this._timeOut = Convert.ToInt32(value); }
		}

		/// <summary>
		/// The status to print after all built-in arguments have been parsed, with Execute() being called immediately after.
		/// </summary>
		public virtual string PreExecuteStatus()
		{
			return string.Empty;
		}

		/// <summary>
		/// The code to run the job.
		/// </summary>
		public virtual void Execute()
		{
			Replicator rep = new Replicator();
			rep.PerformConsistencyCheck(this.Fix, this.ForceFix, this._timeOut);
		}
		
		/// <summary>
		/// The status to print after Execute() is called.
		/// </summary>
		public virtual string PostExecuteStatus()
		{
			return string.Empty;
		}

		#region IJob Members

		/// <summary>
		/// The class that will be used for sending output to the console.
		/// </summary>
		public IOutput Output { get; set; }

		#endregion
	}
}
