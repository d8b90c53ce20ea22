using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Queue tools of a map (the map family's "queue map" link opens its page); the page hands it
    /// the publish server of the web application chosen in its selector.
    /// </summary>
    public class VSMapSettingsTools_UC : ReplicatorUserControl
    {
        public VSMapSettingsTools_UC() : base(WebType.CentralAdmin)
        {
        }
    }
}
