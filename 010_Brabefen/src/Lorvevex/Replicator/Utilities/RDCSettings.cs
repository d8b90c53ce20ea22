/*
 * Holds the RDC configuration section. XmlSerializer reads each field from the attribute named in
 * its XmlAttribute, and a field keeps its initializer when that attribute is missing.
 */
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Utilities
{
	[XmlRoot("RDC")]
	public class RDCSettings
	{
		#region Properties

		[XmlAttributeAttribute(DataType = "boolean", AttributeName="DisableZipCompressionForRDC")]
		public bool DisableZipCompressionForRDC = false;

		[XmlAttributeAttribute(DataType = "boolean", AttributeName="DisableRDCCache")]
		public bool DisableRDCCache = false;

		/// <summary>
		/// The unsignedInt fields reject negative values: a negative or non-numeric attribute makes
		/// deserialization of the whole RDC element fail, and ReplicatorSettings then falls back to
		/// all defaults.
		/// </summary>
		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName="DynamicCacheMaxSize")]
		public uint DynamicCacheMaxSize = 1024;

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName="GenerateSeedThreshold")]
		public uint GenerateSeedThreshold = 95;

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName="MaxNumberOfCachedSignaturesToTest")]
		public uint MaxNumberOfCachedSignaturesToTest = 100;

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName="MaxNumberOfLDCSignaturesToTest")]
		public uint MaxNumberOfLDCSignaturesToTest = 1000;

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName="LDCDatatPercentageNeeded")]
		public uint LDCDatatPercentageNeeded = 100;

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName="RDCHorizonSize")]
		public uint RDCHorizonSize = 1024;

		/// <summary>
		/// Stored as a short, so values above 32767 fail to parse.
		/// </summary>
		[XmlAttributeAttribute(DataType = "short", AttributeName="WaitingForDataBlocksRetryWaitTime")]
		public short WaitingForDataBlocksRetryWaitTime = 30;

		[XmlAttributeAttribute(DataType = "boolean", AttributeName = "CreateNeedListCopy")]
		public bool CreateNeedListCopy = false;
		#endregion
	}
}
