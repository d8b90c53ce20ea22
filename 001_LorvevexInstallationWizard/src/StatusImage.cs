namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// images shown for the status of a step
    /// </summary>
    public enum StatusImage : int
    {
        /// <summary>
        /// Numbering starts at 1, so a zero value matches no member.
        /// </summary>
        NewRow = 1,
        Pass = 2,
        Warning = 3,
        Fail = 4,
    }
}
