using System.Collections.Generic;
using System;
using System.Collections;
using System.Xml;
using System.Reflection;
using System.Resources;

using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;

namespace Brabefen.KPI.Alerts.Channels
{
  /// <summary>
  /// Keyed by channel Id; also acts as a single channel that fans each alert out to all its
  /// members.
  /// </summary>
  [Serializable]
  [ExportSettings(XMLFriendlyName = "AlertChannels")]
  public class KPIAlertChannelCollection : ExportableKPIBase, IKPIAlertChannel, IEnumerable
  {
    #region Members

    private Dictionary<Guid, IKPIAlertChannel> _kpiAlertChannels = null;
    [NonSerialized]
    private bool _isDirty = false;
    #endregion

    #region Constructors
    public KPIAlertChannelCollection()
      : base()
    {
      _kpiAlertChannels = new Dictionary<Guid, IKPIAlertChannel>();
    }
    #endregion

    #region Properties

    /// <summary>
    /// The ability to explicitly set a name for a KPI Alert Channel Collection is not supported.
    /// </summary>
    public string Name
    {
      get
      {
        // Name and Id always throw, so code that treats this as a plain IKPIAlertChannel must not
        // read them.
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// The ability to explicitly set an id for a KPI Alert Channel Collection is not supported.
    /// </summary>
    public Guid Id
    {
      get
      {
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    public bool IsDirty
    {
      get
      {
        return _isDirty;
      }
      set
      {
        _isDirty = value;
      }
    }
    #endregion

    #region Methods
    public void Add(IKPIAlertChannel kpiAlertChannel)
    {
      // Duplicates are checked by instance, not Id; a different channel with an existing Id makes
      // Dictionary.Add throw.
      if (_kpiAlertChannels.ContainsValue(kpiAlertChannel) == false)
      {
        _kpiAlertChannels.Add(kpiAlertChannel is KPIAlertChannelCollection ? Guid.NewGuid() : kpiAlertChannel.Id, kpiAlertChannel);
        _isDirty = true;
      }
    }

    public void Remove(string kpiAlertChannelName)
    {
      //First find the KPI that has this name.
      List<Guid> matchingIds = new List<Guid>();
      foreach (KeyValuePair<Guid, IKPIAlertChannel> kpvAlertChannel in _kpiAlertChannels)
      {
        // Name matching is exact and case-sensitive; every channel with that name is removed, and
        // the Ids are collected first so the dictionary is not modified while it is enumerated.
        if (kpvAlertChannel.Value.Name.Equals(kpiAlertChannelName))
        {
          matchingIds.Add(kpvAlertChannel.Key);
        }
      }
      foreach (Guid matchingId in matchingIds)
      {
        Remove(matchingId);
      }
    }

    public void Remove(Guid kpiAlertChannelID)
    {
      _kpiAlertChannels.Remove(kpiAlertChannelID);
      // Marked dirty even when no entry with that Id existed.
      _isDirty = true;
    }

    public void Clear()
    {
      _kpiAlertChannels.Clear();
      _isDirty = true;
    }
    #endregion

    #region IEnumerable<IKPIAlertChannel> Members

    public IKPIAlertChannel this[Guid id]
    {
      get
      {
        // Throws KeyNotFoundException for an unknown Id; ImportSettings relies on this.
        return _kpiAlertChannels[id];
      }
    }

    /// <summary>
    /// Returns the first name match in dictionary order, or null when none matches.
    /// </summary>
    public IKPIAlertChannel this[string kpiAlertChannelName]
    {
      get 
      {
        foreach (KeyValuePair<Guid, IKPIAlertChannel> alertChannel in _kpiAlertChannels)
        {
          if (alertChannel.Value.Name.Equals(kpiAlertChannelName))
          {
            return alertChannel.Value;
          }
        }
        return null;
      }
    }


    public void SendAlert(IKPIResultant KPIResult)
    {
      //Helper method to send alerts to each item in this Collection. (There is no need to iterate collections when they're nested.)
      foreach (IKPIAlertChannel kpiChannel in this)
      {
        kpiChannel.SendAlert(KPIResult);
      }
    }

    public IEnumerator GetEnumerator()
    {
      return _kpiAlertChannels.Values.GetEnumerator();
    }

    #endregion


    #region Exportable Method Overrides

    public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
    {
      // The false argument is passed through to the base export call.
      XmlElement result = base.ExportSettings(XmlDocument, ExportSettings, false);

      foreach (IKPIAlertChannel channel in this)
      {
        if (channel is IExportableKPI)
        {
          XmlElement channelNode = ((IExportableKPI)channel).ExportSettings(XmlDocument, ExportSettings);
          if (channelNode != null)
          {
            result.AppendChild(channelNode);
          }
        }
      }
      return result;

    }

    public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
    {
      base.ImportSettings(xmlNS, Node, ImportSettings);

      if (Node != null)
      {
        // The collection is cleared before the loop, so the lookup by Id below can never find an
        // existing channel; every node creates a new instance.
        Clear();
        foreach (XmlNode channelNode in Node.ChildNodes)
        {
          IKPIAlertChannel newAlertChannel = null;

          Guid channelId = Guid.Empty;
          string channelName = String.Empty;

          channelId = retrieveSetting<Guid>("Id", channelNode, false);
          channelName = retrieveSetting("Name", channelNode, false);

          if (channelId != Guid.Empty)
          {
            try
            {
              //If we already have this KPI Alert Channel, we just update it.
              newAlertChannel = this[channelId];
            }
            catch (KeyNotFoundException)
            {
              //Catch it here because we don't want to fail yet. We're supposed to make it ourselves.
            }
          }

          if (newAlertChannel == null)
          {
            //Get the type name from the export settings and create a new one.
            string assemblyName = retrieveSetting("AssemblyName", channelNode, false);
            string typeName = retrieveSetting("TypeName", channelNode, false);
            // A missing assembly or type name makes Assembly.Load throw before the type checks are
            // reached.
            Type channelType = Assembly.Load(assemblyName).GetType(typeName);
            // Only concrete types implementing both interfaces are created, so the cast to
            // IExportableKPI below cannot fail.
            if (channelType == null || channelType.IsAbstract
              || !typeof(IKPIAlertChannel).IsAssignableFrom(channelType)
              || !typeof(IExportableKPI).IsAssignableFrom(channelType))
            {
              throw new InvalidCastException(String.Format("Type '{0}' is not an exportable KPI alert channel.", typeName));
            }
            newAlertChannel = (IKPIAlertChannel)Activator.CreateInstance(channelType);
          }

          //So long as it's been able to make a new KPI, we import it.
          if (newAlertChannel != null)
          {
            ((IExportableKPI)newAlertChannel).ImportSettings(xmlNS, channelNode, ImportSettings);
            // Add uses the Id after import, so the imported Id must be unique within the set.
            Add(newAlertChannel);
          }
        }
      }
    }

    #endregion


  }
}
