/*
 * Holds one field mapping of a combo list filter web part and moves it between its XML node and
 * SharePoint objects. LoadData reads the node's attributes and resolves the source URL, list, view
 * and fields into entities. SaveData then resolves those entities against a new web and target
 * list and writes their titles, IDs and internal names back into a node. LoadData must run first,
 * because SaveData finds the list by the title and the view by the URL that LoadData stored.
 */
using System;
using System.Data;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Brabefen;
using Brabefen.Replicator;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.Replicator.Utilities;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;

namespace Lorvevex.PresentationPublisher.KWizComHandlers.Helpers
{
[Serializable]
class KwizComComboListFilterPlusField
{
	/// <summary>
	/// Holds the source site address as written in the node, tokens included; SaveData resolves it
	/// again against the destination web.
	/// </summary>
	SPUrlEntity _ppUrlFieldSourceUrl;
	string _sourceList = string.Empty;
	string _sourceViewTitle = string.Empty;
	string _sourceViewUrl = string.Empty;
	ppField _sourceField;
	ppField _targetField;
	/// <summary>
	/// Holds the token that ResolveURL last found in the source URL; it stays null when the URL had
	/// no token.
	/// </summary>
	string _tokenUsed;
	string _dataSourceType;

	public KwizComComboListFilterPlusField(){}

	public SPUrlEntity ppUrlFieldSourceUrl { get { return _ppUrlFieldSourceUrl; } }
	public string sourceList { get { return _sourceList; } }
	public string sourceViewTitle { get { return _sourceViewTitle; } }
	public string sourceViewUrl { get { return _sourceViewUrl; } }
	public ppField sourceField { get { return _sourceField; } }
	public ppField targetField { get { return _targetField; } }
	public string tokenUsed { get { return _tokenUsed; } }
	public string dataSourceType {	get { return _dataSourceType; } }

	public void LoadData(ReplicatorWebEntity Web, ReplicatorListEntity wpTargetList, XmlNode fieldNode)
	{
		// Every attribute read here must exist on the node, because a missing one makes the
		// indexer return null and reading Value throws.
		_dataSourceType = fieldNode.Attributes["connected_list_as_datasource"].Value;
		string sourceurl = fieldNode.Attributes["sourceurl"].Value;
		string sourcelist = fieldNode.Attributes["sourcelist"].Value;
		string sourcelist_internal = fieldNode.Attributes["sourcelist_internal"].Value;
		string sourceview = fieldNode.Attributes["sourceview"].Value;
		string sourceview_internal = fieldNode.Attributes["sourceview_internal"].Value;
		string source = fieldNode.Attributes["source"].Value;
		string source_internal = fieldNode.Attributes["source_internal"].Value;
		string target = fieldNode.Attributes["target"].Value;
		string target_internal = fieldNode.Attributes["target_internal"].Value;

		ReplicatorWebEntity sw = null;

		_ppUrlFieldSourceUrl = new SPUrlEntity();
		_ppUrlFieldSourceUrl.SetContext(Web,sourceurl);

		ReplicatorListEntity rSourceList = null;
		// With no source URL, or a web that cannot be found, the source list, view and field keep
		// their empty or null defaults.
		if (!string.IsNullOrEmpty(sourceurl))
		{			
			string ResolvedURL = KwizComComboListFilterHelper.ResolveURL(Web,sourceurl,ref _tokenUsed);
			sw = PresentationPublisherHelpers.GetWebByFullUrl(Web,ResolvedURL);
			if(sw != null)
			{
				try
				{
					rSourceList = new ReplicatorListEntity();
					rSourceList.SetSPList(sw,sw.GetSPWeb().Lists[sourcelist]);
				}
				catch
				{
					throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST",new object[] {sourcelist,sw.Url}));
				}
			}
		}
		if(rSourceList != null)
		{
			_sourceList = rSourceList.Title;
			if (!string.IsNullOrEmpty(sourceview_internal))
			{
				SPView spSourceView = null;
				try
				{
					// The view is looked up by the GUID in sourceview_internal; an
					// ArgumentException from the lookup is swallowed, and the view URL and title
					// stay empty.
					spSourceView = rSourceList.GetViews()[new Guid(sourceview_internal)];
				}
				catch (ArgumentException)
				{
				}
				if(spSourceView != null)
				{
					_sourceViewUrl = spSourceView.Url;
					_sourceViewTitle = spSourceView.Title;
				}
			}

			_sourceField = new ppField(rSourceList, rSourceList.GetFields().GetFieldByInternalName(source_internal));
		}

		if(wpTargetList != null)
		{
			try
			{
				// A target field that cannot be resolved is ignored, so _targetField stays null
				// and SaveData leaves the target attributes as they were.
				_targetField = new ppField(wpTargetList, wpTargetList.GetFields().GetFieldByInternalName(target_internal));
			}
			catch{}
		}
	}

	public void SaveData(ReplicatorWebEntity Web, ReplicatorListEntity wpTargetList, XmlNode fieldNode)
	{
		string xD_ppUrlFieldSourceUrl = string.Empty;
		ReplicatorWebEntity sw = null;
		ReplicatorListEntity rSourceList = null;
		if (ppUrlFieldSourceUrl != null)
		{
			// Binding the URL entity to the destination web gives the URL to write back and
			// resolve; if it is empty, the source list, view and field attributes are left
			// untouched.
			ppUrlFieldSourceUrl.SetContext(Web);
			xD_ppUrlFieldSourceUrl = ppUrlFieldSourceUrl.Url;
		}

		if(!string.IsNullOrEmpty(xD_ppUrlFieldSourceUrl))
		{
			fieldNode.Attributes["sourceurl"].Value = xD_ppUrlFieldSourceUrl;
			string ResolvedURL = KwizComComboListFilterHelper.ResolveURL(Web,xD_ppUrlFieldSourceUrl,ref _tokenUsed);
			sw = PresentationPublisherHelpers.GetWebByFullUrl(Web,ResolvedURL);
			
			if(sw != null)
			{
				try
				{
					rSourceList = new ReplicatorListEntity();
					// The list is looked up in the resolved web by the title that LoadData
					// captured.
					rSourceList.SetSPList(sw,sw.GetSPWeb().Lists[sourceList]);
				}
				catch
				{
					throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST",new object[] {sourceList,sw.Url}));
				}
			}
		}

		if(rSourceList != null)
		{
			fieldNode.Attributes["sourcelist"].Value = rSourceList.Title;
			
			if (!string.IsNullOrEmpty(sourceViewUrl))
			{
				// Views are matched by URL, so the view ID written here belongs to the destination
				// view, not to the view read at load.
				SPView spSourceView = rSourceList.FindExistingView(sourceViewUrl);
				if(spSourceView != null)
				{
					fieldNode.Attributes["sourceview"].Value = spSourceView.Title;
					fieldNode.Attributes["sourceview_internal"].Value = spSourceView.ID.ToString();
				}
							
			}
			if(sourceField != null)
			{
				sourceField.SetContext(rSourceList);
				if(sourceField != null)
				{
					fieldNode.Attributes["source"].Value = sourceField.Title;
					fieldNode.Attributes["source_internal"].Value = sourceField.InternalName;
				}
			}
		}

		if(targetField != null)
		{
			targetField.SetContext(wpTargetList);
			if(targetField != null)
			{
				fieldNode.Attributes["target"].Value = targetField.Title;
				fieldNode.Attributes["target_internal"].Value = targetField.InternalName;
			}
		}
	}
}
}
