/*
 * Defines the alert-channel contracts and the base class that concrete channels derive from. A
 * channel keeps its settings as an XML string, which ChannelConfigurationAsXml parses on demand
 * and caches. retrieveSettingFromChannelConfigurationXML turns attributes of that node into typed
 * values. Import stores the Rep:Configuration child as that string, and export copies the parsed
 * node back under the channel element. Subclasses override SendAlert and use prepareAlertBody to
 * fill "<%this.X%>" placeholders from a KPI result.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;

using System.Reflection;
using System.Text.RegularExpressions;

using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;

namespace Brabefen.KPI.Alerts.Channels
{
	/// <summary>
	/// The channel collection also implements this, so a whole set of channels can receive one
	/// SendAlert call.
	/// </summary>
	public interface IKPIAlertChannel
	{
		string Name { get; set; }
		Guid Id { get; set; }
		void SendAlert(IKPIResultant KPIResult);
	}
	
	public interface IKPIAlertChannelConfiguration
	{
		string ChannelConfiguration { get; set; }
		
	}

  [Serializable]
  public class KPIAlertChannelBase : ExportableKPIBase, IKPIAlertChannel, IKPIAlertChannelConfiguration
  {
    #region Members

    private string _name = String.Empty;
    private Guid _id = Guid.Empty;

    private string _channelConfiguration = String.Empty;
    [NonSerialized]
    private XmlNode _channelConfigurationAsXml = null;

    #endregion

    #region Constructors

    public KPIAlertChannelBase()
      : base()
    {
      // The channel collection uses this Id as the dictionary key when the channel is added.
      _id = Guid.NewGuid();
    }

    #endregion

    #region Properties

    [ExportSettings] public string Name
		{
      get
      {
        return _name;
      }
      set
      {
        _name = value;
      }
		}
		
    public Guid Id
    {
      get
      {
        return _id;
      }
      set
      {
        _id = value;
      }
    }
		
    #endregion

    #region Virtual Methods

    public virtual void SendAlert(IKPIResultant KPIResult)
    {
      //Implemented by inheriting classes.
    }
    
    #endregion

    #region Contract Properties

    public string ChannelConfiguration
    {
      get
      {
        return _channelConfiguration; 
      }
      // Clearing the parsed node makes the next read re-parse the new string. Values that
      // subclasses have already cached from the old XML stay as they are.
      set
      {
        _channelConfiguration = value;
        //reset the underlying xmlnode
        _channelConfigurationAsXml = null;
      }
    }
    
    protected XmlNode ChannelConfigurationAsXml
    {
      get
      {
        // A failed parse leaves the field null, so every later access parses the string again. An
        // empty string also ends up here, because LoadXml rejects a document with no root element.
        if (_channelConfigurationAsXml == null)
        {
          try
          {
            XmlDocument channelConfigurationXml = new XmlDocument();
            channelConfigurationXml.LoadXml(ChannelConfiguration);
            // FirstChild is the configuration element only when nothing, such as an XML
            // declaration, comes before it in the string.
            _channelConfigurationAsXml = channelConfigurationXml.FirstChild;
          }
          catch (XmlException)
          {
            //Unable to load, we'll leave the channel configuration XML empty.
          }
          
        }
        return _channelConfigurationAsXml;
      }
    }
    
    /// <summary>
    /// XML channel settings retriever for settings stored as a set of named attributes on an XML element.
    /// </summary>
    /// <param name="SettingName">The name of the setting we wish to get.</param>
    protected T retrieveSettingFromChannelConfigurationXML<T>(string SettingName)
    {
      // A missing or empty attribute returns default(T): null for strings, Guid.Empty, and 0 for
      // int and enums.
      T channelSetting = default(T);
      if (ChannelConfigurationAsXml != null)
      {
        XmlAttribute settingAttrib = ChannelConfigurationAsXml.Attributes[SettingName];
        if (settingAttrib != null)
        {
          if ((String.IsNullOrEmpty(settingAttrib.Value)) == false)
          {
            //Any other type whose Parse() method accepts a single String parameter can be retrieved (i.e. - ints, doubles.)
            if (typeof(T) == typeof(String))
            {
              //strings need no parsing.
              channelSetting = (T)((object)settingAttrib.Value);
            }
            else if (typeof(T) == typeof(Guid))
            {
              ConstructorInfo guidConstructor = typeof(T).GetConstructor(new Type[] { typeof(String) });
              if (guidConstructor != null)
              {
                channelSetting = (T)guidConstructor.Invoke(new Object[] { settingAttrib.Value });
              }
            }
            else if (typeof(T).IsEnum)
            {
              // A name that is not a member of the enum makes Enum.Parse throw.
              channelSetting = (T)Enum.Parse(typeof(T), settingAttrib.Value);
            }
            else
            {
              // For example, T=int with "42" gives 42. A type without a public static
              // Parse(string) keeps default(T), and a failed parse arrives wrapped in
              // TargetInvocationException.
              MethodInfo parser = typeof(T).GetMethod("Parse", new Type[] { typeof(String) });
              if (parser != null)
              {
                channelSetting = (T)parser.Invoke(null, new Object[] { settingAttrib.Value });
              }
            }
          }
        }
      }

      return channelSetting;
    }

    #endregion


    #region Exportable Method Overrides

    public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
    {
      XmlElement channelElement = base.ExportSettings(XmlDocument, ExportSettings);
      //We also have to copy this instance's configuration element.
      if (ChannelConfigurationAsXml != null)
      {
        // A node owned by another XmlDocument cannot be appended directly, so it is deep-copied
        // into the target document first.
        XmlNode configurationNodeClone = XmlDocument.ImportNode(ChannelConfigurationAsXml, true);
        channelElement.AppendChild(configurationNodeClone);
      }
      return channelElement;
    }

    public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
    {
      base.ImportSettings(xmlNS, Node, ImportSettings);
      if (Node.HasChildNodes)
      {
        //XmlNode is the object that was used to construct this object.
        XmlNode channelConfigurationNode = Node.SelectSingleNode("Rep:Configuration", xmlNS);
        if (channelConfigurationNode != null)
        {
          // Assigning through the property also drops any node parsed from the previous string.
          ChannelConfiguration = channelConfigurationNode.OuterXml;
        }
      }
    }

    #endregion

    #region Protected Methods

    protected string prepareAlertBody(IKPIResultant KPIResult, string bodyTemplate)
    {
      //Take the supplied alert template and process it into something
      //that can be displayed.

      string preparedAlertBody = bodyTemplate;

      Dictionary<string, string> replacements = buildReplacementsDictionary(KPIResult);
      if (replacements != null)
      {
        if (!String.IsNullOrEmpty(preparedAlertBody))
        {
          foreach (Object o in replacements.Keys)
          {
            string search = o as string;
            string replacement = replacements[search];
            if (search != null && replacement != null)
            {
              // Each key is a case-insensitive regex, so "<%THIS.STATUS%>" matches too. For
              // example, with Status Fail, "State: <%this.Status%>" becomes "State: Fail". A null
              // value is skipped, which leaves its placeholder in place.
              preparedAlertBody = Regex.Replace(preparedAlertBody, search, replacement, RegexOptions.IgnoreCase);
            }
          }
        }
      }

      return preparedAlertBody;
    }

    private Dictionary<string, string> buildReplacementsDictionary(IKPIResultant KPIResult)
    {
      return new Dictionary<string, string>
        {
          {"<%this.Name%>", KPIResult.Name},
          {"<%this.Status%>", KPIResult.Status.ToString()},
          {"<%this.EvaluationLocation%>", KPIResult.EvaluationLocation},
          {"<%this.AdditionalInfo%>", KPIResult.AdditionalInfo},
          {"<%this.InformationURL%>", KPIResult.InformationURL}
        };
    }

    #endregion
  }
}
