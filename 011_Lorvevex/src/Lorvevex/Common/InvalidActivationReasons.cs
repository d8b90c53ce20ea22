/*
 * Reasons an activation check can report, numbered 0 to 6 with None first.
 */
namespace Lorvevex.Common
{
    public enum InvalidActivationReasons
    {
        None = 0,
        NotActivated = 1,
        InvalidSignature = 2,
        FarmIdMismatch = 3,
        TimeExpired = 4,
        FarmWFEChange = 5,
        Other = 6
    }
}
