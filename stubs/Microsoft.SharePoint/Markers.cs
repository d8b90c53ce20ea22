// Stands in for namespaces of the SharePoint family that the code imports but calls nothing in: each holds one internal type so that the import resolves.
namespace Microsoft.Office.Excel.WebUI { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Security.Apis { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Administration.Health { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Portal.UserProfiles { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Portal.Alerts { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Deployment { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Publishing.Internal.WebControls { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Client { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.WebParts { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Services { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Diagnostics { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.WebPartPages.Communication { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Security { internal static class NamespaceMarker { } }
