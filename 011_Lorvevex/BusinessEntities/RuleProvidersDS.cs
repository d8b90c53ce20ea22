namespace Lorvevex.Replicator.BusinessEntities
{
    /// <summary>
    /// The rule providers table is also reached as _RuleProviders (RuleProviderCollection).
    /// </summary>
    public partial class RuleProvidersDS
    {
        public RuleProvidersDataTable _RuleProviders
        {
            get { return this.RuleProviders; }
        }
    }
}
