/*
 * Copies the web part connections of a SharePoint web part page between sites. FillEntity reads
 * each live connection into a WebPartConnectionEntity, recording its transformer type, the private
 * field-name arrays of a filter transformer, and the provider's and consumer's ID, title, type,
 * zone, zone index and list name. UpdateEntity replays those records on a target page, finding
 * each web part by ID or else by its recorded placement, matching connection points by ID and
 * reconnecting them. Each method opens its own SPLimitedWebPartManager and disposes it and its Web
 * when done. Create picks the concrete subclass for the installed SharePoint version.
 */
using Brabefen.Connections ;
using Brabefen.Entities ;
using Brabefen.Replicator ;
using Brabefen.Replicator.Entities ;
using Brabefen.Replicator.Entities.LookAndFeel ;
using Brabefen.Replicator.Utilities ;

using Microsoft.SharePoint ;
using Microsoft.SharePoint.WebPartPages ;

using System ;
using System.Collections ;
using System.Reflection ;
using System.Web.UI.WebControls ;
using System.Web.UI.WebControls.WebParts ;

using WebPart = System.Web.UI.WebControls.WebParts.WebPart ;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
  public class WebPartConnectionsOperations : OperationBase
  {
    #region Fields
    /// <summary>
    /// Names of private fields inside TransformableFilterValuesToParametersTransformer; they are
    /// read and written through reflection because the transformer has no public members for them.
    /// </summary>
    private const string PROVIDER_FIELD_NAMES_FIELD_NAME      = "_providerFieldNames" ;
    private const string CONSUMER_FIELD_NAMES_FIELD_NAME      = "_consumerFieldNames" ;
    /// <summary>
    /// Compared with the full type name of a web part, so only an exact ListViewWebPart matches; a
    /// derived type has a different name and is not treated as a list view.
    /// </summary>
    private const string LIST_VIEW_WEB_PART_TYPE              = "Microsoft.SharePoint.WebPartPages.ListViewWebPart";
    private const string XSLT_LIST_VIEW_WEB_PART_TYPE         = "Microsoft.SharePoint.WebPartPages.XsltListViewWebPart";
    /// <summary>
    /// Same text as GetType().ToString() on that transformer, which is what
    /// FillWebPartConnectionEntity stores as ConnectionType, so UpdateEntity can compare the two
    /// directly.
    /// </summary>
    private const string MICROSOFT_SHAREPOINT_WEBPARTPAGES_TRANSFORMABLE_FILTER_VALUES_TO_PARAMETERS_TRANSFORMER_TYPE_NAME = "Microsoft.SharePoint.WebPartPages.TransformableFilterValuesToParametersTransformer";
    private const string MICROSOFT_SHAREPOINT_WEBPARTPAGES_SPROWTOPARAMETERS_TRANSFORMER_TYPE_NAME = "Microsoft.SharePoint.WebPartPages.SPRowToParametersTransformer";
    #endregion

    #region Constructors
    public WebPartConnectionsOperations() : base() { }

    protected WebPartConnectionsOperations ( IEntityOperationHost OperationHost ) : base ( OperationHost ) { }
    #endregion

    #region Methods

    /// <summary>
    /// Builds the version-specific subclass by assembly-qualified lookup: WSS 3.0 loads the type
    /// from Brabefen.Connections.SOM, and any other major version loads the WSS40 type. The args
    /// are passed on to that type's constructor. The cast requires the loaded type to derive from
    /// this class.
    /// </summary>
    public static WebPartConnectionsOperations Create ( params object[] args )
    {
      WebPartConnectionsOperations oRetVal = null ;

      if ( WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30 )
      {
        oRetVal = ( WebPartConnectionsOperations ) WSSVersionHelper.CreateInstance ( "Brabefen.EntityOperations.SOM.LookAndFeel.WebPartConnectionsOperations" , "Brabefen.Connections.SOM" , args ) ;
      }
      else
      {
        oRetVal = ( WebPartConnectionsOperations ) WSSVersionHelper.CreateInstance ( "Brabefen.Replicator.WSS40.EntityOperations.SOM.LookAndFeel.WebPartConnectionsOperations" , "Brabefen.Replicator.WSS40" , args ) ;
      }

      return ( oRetVal ) ;
    }

    /// <summary>
    /// Fill levels are stored before anything else is read, so they are set even when no content is
    /// filled. The entity's parent must be a WebPartPageEntity or the cast throws.
    /// </summary>
    public override void FillEntity ( IEntity Entity , EntityFillLevel FillLevel , Enum EntityCustomFillLevelFlag , string AdditionalData )
    {
      Entity.FillLevel = FillLevel ;
      Entity.ContentFillLevel = EntityCustomFillLevelFlag ;

      WebPartConnectionsEntity connectionsEntity = ( WebPartConnectionsEntity ) Entity ;
      WebPartPageEntity webPartPageEntity = ( WebPartPageEntity ) connectionsEntity.ParentEntity ;

      SPFile webPartPageFile = webPartPageEntity.GetWebPartPageFile ( ) ;
      SPWeb webPartPageParentWeb = webPartPageEntity.ParentWeb.GetSPWeb ( ) ;

      if ( TestFillContents ( FillLevel ) )
      {
        // Connections are read only when content filling is on and the custom flag asks for
        // Connections.
        if ( TestFillContents ( FillLevel , EntityCustomFillLevelFlag , WebPartConnectionsEntityFillLevel.Connections ) )
        {
          // A fresh list replaces any earlier one, so a page with no connections, or a null
          // collection, ends with an empty list rather than null.
          connectionsEntity.Connections = new ArrayList ( ) ;
          SPWebPartConnectionCollection webPartConnections = connectionsEntity.GetWebPartConnectionCollection ( ) ;
          if ( webPartConnections != null && webPartConnections.Count > 0 )
          {
            foreach ( SPWebPartConnection spConnection in webPartConnections )
            {
              WebPartConnectionEntity connectionEntity = new WebPartConnectionEntity ( ) ;
              connectionEntity.SetWebPartConnection ( connectionsEntity , spConnection ) ;
              // Each entity is bound to its SPWebPartConnection first, because
              // FillWebPartConnectionEntity reads the connection back through
              // GetWebPartConnection.
              FillWebPartConnectionEntity ( connectionEntity , webPartPageEntity ) ;

              connectionsEntity.Connections.Add ( connectionEntity ) ;
            }
          }
        }
      }
    }

    /// <summary>
    /// Fills one connection record from the page's live data. A null record does nothing. The
    /// manager is opened at the page's personalization scope, and its Web and the manager itself
    /// are disposed in the outer finally even if reading fails.
    /// </summary>
    protected virtual void FillWebPartConnectionEntity ( WebPartConnectionEntity WebPartConnectionEntity , WebPartPageEntity WebPartPageEntity )
    {
      if ( WebPartConnectionEntity != null )
      {
        SPFile webPartPageFile = WebPartPageEntity.GetWebPartPageFile ( ) ;
        SPLimitedWebPartManager webPartMgr = webPartPageFile.GetLimitedWebPartManager ( ( PersonalizationScope ) WebPartPageEntity.WebPartScope ) ;
        try
        {

        SPWebPartConnection spConnection = WebPartConnectionEntity.GetWebPartConnection ( ) ;

        // Every connection is described. A connection without a transformer keeps the default
        // connection type.
        if ( spConnection != null )
        {
          // The page file's publishing level is kept so UpdateEntity can pass it to
          // FindExistingWebPart when it has to locate a web part by placement.
          WebPartConnectionEntity.FileLevel = ( Int32 ) webPartPageFile.Level ;
          if ( spConnection.Transformer != null )
            WebPartConnectionEntity.ConnectionType = spConnection.Transformer.GetType ( ).ToString ( ) ;
          if ( spConnection.Transformer is TransformableFilterValuesToParametersTransformer )
          {
            TransformableFilterValuesToParametersTransformer transform = ( TransformableFilterValuesToParametersTransformer ) spConnection.Transformer ;
            try
            {
              // If either private field is missing or has another type, the empty catch leaves the
              // name arrays null. UpdateEntity then connects without a transformer.
              FieldInfo providerNamesField = typeof ( TransformableFilterValuesToParametersTransformer ).GetField ( PROVIDER_FIELD_NAMES_FIELD_NAME , BindingFlags.NonPublic | BindingFlags.Instance ) ;
              WebPartConnectionEntity.ProviderFieldNames = ( string [ ] ) providerNamesField.GetValue ( transform ) ;

              FieldInfo consumerNamesField = typeof ( TransformableFilterValuesToParametersTransformer ).GetField ( CONSUMER_FIELD_NAMES_FIELD_NAME , BindingFlags.NonPublic | BindingFlags.Instance ) ;
              WebPartConnectionEntity.ConsumerFieldNames = ( string [ ] ) consumerNamesField.GetValue ( transform ) ;
            }
            catch { }
          }

          // Declared outside the try so the finally can dispose whichever parts were actually
          // fetched, even when a later step throws.
          WebPart providerWP = null ;
          WebPart consumerWP = null ;
          try
          {
            if ( spConnection.ProviderConnectionPoint != null )
            {
              // Both IDs are copied because UpdateEntity looks up the web part by ProviderId first
              // and selects the connection point by ProviderConnectionPointId.
              WebPartConnectionEntity.ProviderId = spConnection.ProviderID ;
              WebPartConnectionEntity.ProviderConnectionPointId = spConnection.ProviderConnectionPointID ;

              providerWP = webPartMgr.WebParts [ WebPartConnectionEntity.ProviderId ] ;
              WebPartEntity providerEntity = new WebPartEntity ( ) ;
              // A temporary WebPartEntity is built only so GetWebPartZone can resolve the zone ID
              // of this web part.
              providerEntity.SetWebPart ( WebPartPageEntity , providerWP , this.OperationHost ) ;

              WebPartConnectionEntity.ProviderWebPartType = providerWP.GetType ( ) ;
              WebPartConnectionEntity.ProviderWebPartTitle = providerWP.Title ;
              // Zone ID, zone index, title, type and list name together form the fallback key that
              // FindExistingWebPart uses when the ID doesn't exist on the target page.
              WebPartConnectionEntity.ProviderZoneIndex = providerWP.ZoneIndex ;
              WebPartConnectionEntity.ProviderZoneId = WebPartPageEntity.GetWebPartZone ( providerEntity ) ;

              if ( WebPartConnectionEntity.ProviderWebPartType.ToString ( ).Equals ( LIST_VIEW_WEB_PART_TYPE ) )
              {
                using ( ListViewWebPart listViewWebPart = ( ListViewWebPart ) providerWP )
                {
                  WebPartConnectionEntity.ProviderListName = listViewWebPart.ListName ;
                }
              }
            }

            // Mirrors the provider side, storing the same set of values under the Consumer
            // properties.
            if ( spConnection.ConsumerConnectionPoint != null )
            {
              WebPartConnectionEntity.ConsumerId = spConnection.ConsumerID ;
              WebPartConnectionEntity.ConsumerConnectionPointId = spConnection.ConsumerConnectionPointID ;

              consumerWP = webPartMgr.WebParts [ WebPartConnectionEntity.ConsumerId ] ;
              WebPartEntity consumerEntity = new WebPartEntity ( ) ;
              consumerEntity.SetWebPart ( WebPartPageEntity , consumerWP , this.OperationHost ) ;

              WebPartConnectionEntity.ConsumerWebPartType = consumerWP.GetType ( ) ;
              WebPartConnectionEntity.ConsumerWebPartTitle = consumerWP.Title ;
              WebPartConnectionEntity.ConsumerZoneIndex = consumerWP.ZoneIndex ;
              WebPartConnectionEntity.ConsumerZoneId = WebPartPageEntity.GetWebPartZone ( consumerEntity ) ;

              if ( WebPartConnectionEntity.ConsumerWebPartType.ToString ( ).Equals ( LIST_VIEW_WEB_PART_TYPE ) )
              {
                using ( ListViewWebPart listViewWebPart = ( ListViewWebPart ) consumerWP )
                {
                  WebPartConnectionEntity.ConsumerListName = listViewWebPart.ListName ;
                }
              }
            }
          }
          finally
          {
            if ( providerWP != null )           providerWP.Dispose ( ) ;
            if ( consumerWP != null )           consumerWP.Dispose ( ) ;
          }
        }
        }
        finally
        {
          webPartMgr.Web.Dispose ( ) ;
          webPartMgr.Dispose ( ) ;
        }
      }
    }

    protected static WebPartConnectionsEntity createEntity ( WebPartConnectionsEntity OldEntity )
    {
      return ( WebPartConnectionsEntity ) Activator.CreateInstance ( OldEntity.GetType ( ) );
    }

    /// <summary>
    /// Removes every connection on the target page. The manager is opened on the target page's file
    /// but uses the personalization scope of the new entity. Returns the target entity unchanged.
    /// </summary>
    public IEntity ClearAllConnectionsFromPage ( WebPartPageEntity NewWebPartPageEntity , WebPartPageEntity TargetWebPartPageEntity )
    {
      SPFile newWebPartPageFile = TargetWebPartPageEntity.GetWebPartPageFile ( ) ;
      SPLimitedWebPartManager webPartMgr = newWebPartPageFile.GetLimitedWebPartManager ( ( PersonalizationScope ) NewWebPartPageEntity.WebPartScope ) ;

      try
      {
        // The live collection is copied into an ArrayList first, because SPDisconnectWebParts
        // removes entries from that collection and enumerating it directly while it changes would
        // throw.
        foreach ( SPWebPartConnection spConnection in new ArrayList ( webPartMgr.SPWebPartConnections ) )
        {
          webPartMgr.SPDisconnectWebParts ( spConnection ) ;
        }
      }
      finally
      {
        webPartMgr.Web.Dispose ( ) ;
        webPartMgr.Dispose ( ) ;
      }

      return TargetWebPartPageEntity ;
    }

    /// <summary>
    /// Recreates each recorded connection on the target page. Existing connections are not removed
    /// here; ClearAllConnectionsFromPage does that. Returns the target entity.
    /// </summary>
    public override IEntity UpdateEntity ( IEntity OldEntity , IEntity NewEntity , IEntity TargetEntity , bool IsNew )
    {
      WebPartPageEntity newWebPartPageEntity = ( WebPartPageEntity ) NewEntity ;
      WebPartPageEntity targetWebPartPageEntity = ( WebPartPageEntity ) TargetEntity ;
      SPFile targetWebPartPageFile = targetWebPartPageEntity.GetWebPartPageFile ( ) ;
      SPLimitedWebPartManager webPartMgr = targetWebPartPageFile.GetLimitedWebPartManager ( ( PersonalizationScope ) newWebPartPageEntity.WebPartScope ) ;
      try
      {

      // A null Connections list means connections were not filled, so nothing is connected. An
      // empty list gives the same result.
      if ( newWebPartPageEntity.WebPartConnections.Connections != null )
      {
        foreach ( WebPartConnectionEntity connectionEntity in newWebPartPageEntity.WebPartConnections.Connections )
        {
          WebPart providerWP = null ;
          WebPart consumerWP = null ;
          try
          {
            // The lookup by the stored ID is tried first. Whether the indexer throws or returns
            // null for an unknown ID, the result is the same: providerWP stays null and the
            // fallback search runs.
            try
            {
              providerWP = webPartMgr.WebParts [ connectionEntity.ProviderId ] ;
            }
            catch { }
            if ( providerWP == null )
            {
              providerWP = targetWebPartPageEntity.FindExistingWebPart ( connectionEntity.ProviderZoneId , connectionEntity.ProviderZoneIndex , connectionEntity.ProviderWebPartTitle , connectionEntity.ProviderWebPartType , connectionEntity.ProviderListName , connectionEntity.FileLevel , this.OperationHost ) ;
              if ( providerWP != null )
              {
                // The part returned by FindExistingWebPart is fetched again by ID from this
                // manager, so that the connection calls below get a part that belongs to
                // webPartMgr.
                providerWP = webPartMgr.WebParts [ providerWP.ID ] ;
              }
            }

            try
            {
              consumerWP = webPartMgr.WebParts [ connectionEntity.ConsumerId ] ;
            }
            catch { }
            if ( consumerWP == null )
            {
              consumerWP = targetWebPartPageEntity.FindExistingWebPart ( connectionEntity.ConsumerZoneId , connectionEntity.ConsumerZoneIndex , connectionEntity.ConsumerWebPartTitle , connectionEntity.ConsumerWebPartType , connectionEntity.ConsumerListName , connectionEntity.FileLevel , this.OperationHost ) ;
              if ( consumerWP != null )
              {
                consumerWP = webPartMgr.WebParts [ consumerWP.ID ] ;
              }
            }

            // Connection points are matched by their stored ID. If a web part wasn't found, or has
            // no point with that ID, the point stays null.
            ProviderConnectionPoint providerConnectionPoint = null ;
            if ( providerWP != null )
            {
              foreach ( ProviderConnectionPoint p in webPartMgr.GetProviderConnectionPoints ( providerWP ) )
              {
                if ( p.ID == connectionEntity.ProviderConnectionPointId )
                {
                  providerConnectionPoint = p ;
                  break ;
                }
              }
            }

            ConsumerConnectionPoint consumerConnectionPoint = null ;
            if ( consumerWP != null )
            {
              foreach ( ConsumerConnectionPoint p in webPartMgr.GetConsumerConnectionPoints ( consumerWP ) )
              {
                if ( p.ID == connectionEntity.ConsumerConnectionPointId )
                {
                  consumerConnectionPoint = p ;
                  break ;
                }
              }
            }

            // The connection is made only when both ends resolved. Otherwise this record is
            // skipped with no error.
            if ( providerConnectionPoint != null && consumerConnectionPoint != null )
            {
              // An empty ConnectionType, which is recorded when the connection had no transformer,
              // takes this branch too. Here transform stays null unless both name arrays are
              // present, and the parts are connected without a transformer.
              if ( String.IsNullOrEmpty ( connectionEntity.ConnectionType ) || connectionEntity.ConnectionType.Equals ( MICROSOFT_SHAREPOINT_WEBPARTPAGES_TRANSFORMABLE_FILTER_VALUES_TO_PARAMETERS_TRANSFORMER_TYPE_NAME ) )
              {
                TransformableFilterValuesToParametersTransformer transform = null;
                if ( connectionEntity.ConsumerFieldNames != null && connectionEntity.ProviderFieldNames != null )
                {
                    transform = constructTransformableFilterValuesToParametersTransformer( connectionEntity.ConsumerFieldNames, connectionEntity.ProviderFieldNames );
                }
                webPartMgr.SPConnectWebParts ( providerWP , providerConnectionPoint , consumerWP , consumerConnectionPoint , transform);
              }
              else if ( connectionEntity.ConnectionType.Equals ( MICROSOFT_SHAREPOINT_WEBPARTPAGES_SPROWTOPARAMETERS_TRANSFORMER_TYPE_NAME ) )
              {
                WebPartTransformer transform = null;
                if ( connectionEntity.ConsumerFieldNames != null && connectionEntity.ProviderFieldNames != null )
                {
                    transform = constructSPRowToParametersTransformer( connectionEntity.ConsumerFieldNames , connectionEntity.ProviderFieldNames );
                }
                // Unlike the branch above, this one connects only when a transformer was built.
                // The base constructSPRowToParametersTransformer returns null, so nothing is
                // connected here unless a subclass overrides it. Any other ConnectionType falls
                // through both branches and is not connected.
                if ( transform != null )
                {
                  webPartMgr.SPConnectWebParts ( providerWP , providerConnectionPoint , consumerWP , consumerConnectionPoint , transform );
                }
              }
            }
          }
          finally
          {
            // Both parts are disposed for every record, including records that were skipped
            // because a connection point didn't resolve.
            if ( providerWP != null )           providerWP.Dispose ( ) ;
            if ( consumerWP != null )           consumerWP.Dispose ( ) ;
          }
        }
      }
      }
      finally
      {
        // The manager's Web is disposed before the manager, matching the order used by the other
        // methods.
        webPartMgr.Web.Dispose ( ) ;
        webPartMgr.Dispose ( ) ;
      }
      return targetWebPartPageEntity ;
    }

    /// <summary>
    /// Creates an empty transformer and writes the two name arrays into its private fields. If
    /// GetField finds no field, it returns null and the following SetValue throws; the exception
    /// reaches the caller.
    /// </summary>
    private TransformableFilterValuesToParametersTransformer constructTransformableFilterValuesToParametersTransformer( string [ ] ConsumerFieldNames , string [ ] ProviderFieldNames )
    {
      TransformableFilterValuesToParametersTransformer transformer = new TransformableFilterValuesToParametersTransformer ( ) ;
      try
      {
        FieldInfo consumerFilterNames = typeof ( TransformableFilterValuesToParametersTransformer ).GetField ( CONSUMER_FIELD_NAMES_FIELD_NAME , BindingFlags.NonPublic | BindingFlags.Instance ) ;
        consumerFilterNames.SetValue ( transformer , ConsumerFieldNames ) ;

        FieldInfo providerFilterNames = typeof ( TransformableFilterValuesToParametersTransformer ).GetField ( PROVIDER_FIELD_NAMES_FIELD_NAME , BindingFlags.NonPublic | BindingFlags.Instance ) ;
        providerFilterNames.SetValue ( transformer , ProviderFieldNames ) ;
      }
      catch { throw ; }

      return transformer;
    }

    /// <summary>
    /// Hook for the SPRowToParameters transformer; the base version builds nothing and returns
    /// null.
    /// </summary>
    protected virtual WebPartTransformer constructSPRowToParametersTransformer( string [ ] ConsumerFieldNames , string [ ] ProviderFieldNames )
    {
      return null ;
    }

    /// <summary>
    /// Always returns false, so a conflict is never reported for connections.
    /// </summary>
    public override bool CheckForConflict ( int EventId , IEntity OldEntity , IEntity NewEntity , IEntity ParentEntity , IEntity Entity )
    {
      return false ;
    }

    // The connections of a page are read and rewritten as part of the web part page's own update
    // (WebPartPageOperations), which also locks and queues the page; they are never created,
    // deleted, locked or cascaded on their own.

    public override IEntity CreateEntity ( IEntity OldEntity , IEntity NewEntity , IEntity ParentEntity )
    {
      throw new NotSupportedException ( "Web part connections are written by updating their page." ) ;
    }

    public override void DeleteEntity ( IEntity OldEntity , IEntity TargetEntity )
    {
      throw new NotSupportedException ( "Web part connections are removed by updating their page." ) ;
    }

    public override void LockEntity ( int EventId , IEntity ParentEntity , IEntity OldEntity , IEntity NewEntity , IEntity TargetEntity , bool IgnoreEvent , bool ForceAdded )
    {
      throw new NotSupportedException ( "Web part connections are locked with their page." ) ;
    }

    public override void CascadeEntity ( int EventId , IEntity OldEntity , IEntity NewEntity , IEntity TargetEntity , bool ForceAdd , string QueueSetName , Guid ClassificationId )
    {
      throw new NotSupportedException ( "Web part connections are queued with their page." ) ;
    }

    #endregion

    #region Enumerations

    /// <summary>
    /// With the implicit values None is 0, Full is 1 and Connections is 2, so Full and Connections
    /// can be combined as separate bits.
    /// </summary>
    [ Flags ]
    public enum WebPartConnectionsEntityFillLevel
    {
      None ,
      Full ,
      Connections
    }

    #endregion
  }
}
