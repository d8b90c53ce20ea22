/*
 * Converts a BitBucket to and from a Files element whose File children each describe one packaged
 * stream by ID, packaged name, start position, length and compression settings. saveToXml writes
 * one File per entry of getItems(), and loadXML rebuilds the entries in document order,
 * registering each distinct packaged name in FileStreams. ReplicationPackageXmlMinimalSurrogate
 * calls both methods for the package's Files element.
 */
using Brabefen;
using Brabefen.Entities;
using Lorvevex.Replicator;
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
	internal class BitBucketXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
	{
		public BitBucketXmlMinimalSurrogate()
		{
		}

		public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// Fallback chunk size: if constructing the Replicator or reading its settings throws,
			// the exception is discarded and the bit bucket is built with 4.
			int fileIOChunkSizeInBytes = 4;
			try
			{
				Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
				fileIOChunkSizeInBytes = replicator.Settings.GeneralSettings.FileIOChunkSizeInBytes;
			}
			catch (Exception)
			{
			}
			BitBucket bitBucket = new BitBucket(fileIOChunkSizeInBytes);
			// The XML stores the inverse flag, so ConsolidatedStorage="true" loads as
			// IndividualStreams false; saveToXml writes the negation back.
			bitBucket.IndividualStreams = !bool.Parse(Element.GetAttribute("ConsolidatedStorage"));
			// Each child node is cast to XmlElement, so a comment node under Files would throw
			// InvalidCastException.
			foreach (XmlElement childNode in Element.ChildNodes)
			{
				BitBucket.fileDesc fileDesc = new BitBucket.fileDesc();
				// GetAttribute returns an empty string for a missing attribute and the parse then
				// throws FormatException, so every numeric and boolean attribute here is required.
				fileDesc.startPos = int.Parse(childNode.GetAttribute("StartPosition"));
				fileDesc.length = int.Parse(childNode.GetAttribute("Length"));
				fileDesc.zipCompressed = bool.Parse(childNode.GetAttribute("ZipCompressed"));
				fileDesc.zipOriginalCompressionLevel = short.Parse(childNode.GetAttribute("ZipOriginalCompressionLevel"));
				fileDesc.FileStreamName = childNode.GetAttribute("PackagedName");
				// Order is the entry's position, taken before Add: the first File gets 0, the
				// second 1. It is not saved, so it always comes from document order.
				fileDesc.Order = bitBucket.getItems().Count;
				// Several entries can share one packaged stream; each name is registered once with
				// a null placeholder stream.
				if (!bitBucket.FileStreams.ContainsKey(fileDesc.FileStreamName))
				{
					bitBucket.FileStreams[fileDesc.FileStreamName] = null;
				}
				bitBucket.getItems().Add(childNode.GetAttribute("ID"), fileDesc);
			}
			bitBucket.PrefixedStorageFiles = null;
			return bitBucket;
		}

		public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
		{
			BitBucket bitBucket = (BitBucket)entity;
			XmlAttribute xmlAttribute = null;
			// ElementName and SaveContents are not used; the element is always named Files.
			XmlElement filesElement = XmlDoc.CreateElement("Files", XmlNamespace);
			xmlAttribute = filesElement.Attributes.Append(XmlDoc.CreateAttribute("ConsolidatedStorage"));
			xmlAttribute.Value = XmlConvert.ToString(!bitBucket.IndividualStreams);
			foreach (DictionaryEntry entry in bitBucket.getItems())
			{
				XmlElement fileElement = XmlDoc.CreateElement("File", XmlNamespace);
				filesElement.AppendChild(fileElement);
				xmlAttribute = fileElement.Attributes.Append(XmlDoc.CreateAttribute("ID"));
				xmlAttribute.Value = entry.Key.ToString();
				xmlAttribute = fileElement.Attributes.Append(XmlDoc.CreateAttribute("PackagedName"));
				xmlAttribute.Value = ((BitBucket.fileDesc)entry.Value).FileStreamName;
				xmlAttribute = fileElement.Attributes.Append(XmlDoc.CreateAttribute("StartPosition"));
				int fieldValue = ((BitBucket.fileDesc)entry.Value).startPos;
				xmlAttribute.Value = fieldValue.ToString();
				xmlAttribute = fileElement.Attributes.Append(XmlDoc.CreateAttribute("Length"));
				fieldValue = ((BitBucket.fileDesc)entry.Value).length;
				xmlAttribute.Value = fieldValue.ToString();
				xmlAttribute = fileElement.Attributes.Append(XmlDoc.CreateAttribute("ZipCompressed"));
				xmlAttribute.Value = XmlConvert.ToString(((BitBucket.fileDesc)entry.Value).zipCompressed);
				xmlAttribute = fileElement.Attributes.Append(XmlDoc.CreateAttribute("ZipOriginalCompressionLevel"));
				fieldValue = ((BitBucket.fileDesc)entry.Value).zipOriginalCompressionLevel;
				xmlAttribute.Value = fieldValue.ToString();
			}
			return filesElement;
		}
	}
}
