/*
 * Rolls child KPIs up into one result set. Evaluate runs every child in KPISet with the same
 * predicate and keeps the non-null results. It then takes the highest status, settles on one
 * information URL, runs internalEvaluate, and stamps status, pass message and recommendation onto
 * KPIResults. Subclasses supply the children by overriding generateKPISet, which the KPISet getter
 * calls lazily.
 */
using System;
using System.Xml;
using System.Collections;
using Brabefen;
using Brabefen.KPI;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;
using System.Data.SqlClient;
using Lorvevex.Replicator.Utilities;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.KPI.Contracts.Comparator;

namespace Brabefen.Replicator.KPI
{
	[Serializable]
	public class DynamicKPIBase : Brabefen.KPI.KPIBase
	{
		/// <summary>
		/// Not serialized, so after deserialization this is null and the KPISet getter rebuilds it
		/// on first use.
		/// </summary>
		[NonSerialized]
		protected Brabefen.KPI.KPISet _kpiSet = null;
		private KPIResultantSet _KPIResultSet = null;
		public DynamicKPIBase()
		{

		}

		public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
		{
			return Evaluate(shouldEvaluate, false);
		}

		public virtual IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate, bool forceEvaluate)
		{
			if (shouldEvaluate(this))
			{
				this.KPIResults.Clear();
				foreach (IKPI KPI in this.KPISet)
				{
					IKPIResultant KPIResult = KPI.Evaluate(shouldEvaluate);
					if (KPIResult != null)
					{
						this.KPIResults.Add(KPIResult);
					}
				}

				// Starts at Pass, and the loop keeps the largest KPIStatus value seen, so the
				// enum's order decides which status wins for the whole set.
				this._KPIStatus = KPIStatus.Pass;
				this.KPIResults.InformationURL = string.Empty;

				foreach (IKPIResultant resultant in this.KPIResults)
				{
					KPIStatus status = resultant.Status;
					if (status > this._KPIStatus)
						this._KPIStatus = resultant.Status;

					String strInformationUrl = resultant.InformationURL;
					if (!string.IsNullOrEmpty(strInformationUrl))
					{
						// The first non-empty child URL is kept. A later, different URL switches
						// the set to standardInformationUrl if that is non-empty. With children
						// carrying u1 and u2 and no standard URL, the set keeps u1.
						if (string.IsNullOrEmpty(this.KPIResults.InformationURL))
							this.KPIResults.InformationURL = strInformationUrl;
						else if (!this.KPIResults.InformationURL.Equals(strInformationUrl)) //this results set has different InformationURL from a resultant within that set; so set it manually instead
						{
							if (!string.IsNullOrEmpty(this.standardInformationUrl))
								this.KPIResults.InformationURL = this.standardInformationUrl;
						}
					}
				}

				// Runs before _KPIStatus is copied onto the set, so any change it makes to
				// _KPIStatus is what the set reports.
				this.internalEvaluate();

				this.KPIResults.Status = this._KPIStatus;
				if (this._KPIStatus == KPIStatus.Pass)
				{
					this.KPIResults.AdditionalInfo = this.kpiStatusPassMessage;
				}

				this.KPIResults.Recommendation = base.Recommendation;

			}

			// If the predicate rejects this KPI, the results from the last evaluation are returned
			// unchanged.
			return this.KPIResults;
		}

		internal virtual string kpiStatusPassMessage
		{
			get { return string.Empty; }
		}

		internal virtual string standardInformationUrl
		{
			get { return string.Empty; }
		}

		public KPISet KPISet
		{
			get
			{
				// The base generateKPISet does nothing, so without an override or an assigned
				// KPISet this returns null.
				if (this._kpiSet == null)
					generateKPISet();

				return this._kpiSet;
			}
			set { this._kpiSet = value; }
		}

		internal virtual void generateKPISet()
		{
		}

		public KPIResultantSet KPIResults
		{
			get
			{
				if (this._KPIResultSet == null)
					this._KPIResultSet = new KPIResultantSet(this.Id, this.Name, this.EvaluationLocation, this.ResultExpiry);
				return this._KPIResultSet;
			}
			set
			{
				this._KPIResultSet = value;
			}
		}

		public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
		{
			base.ImportSettings(xmlNS, Node, ImportSettings);
			// Rebuilt so the result set carries the imported Id, Name, evaluation location and
			// expiry.
			KPIResults = new KPIResultantSet(this.Id, this.Name, this.EvaluationLocation, this.ResultExpiry);
		}
	}
}
