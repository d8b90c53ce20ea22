/*
 * Authentication modes numbered 0 to 2, with Combination last.
 */
namespace Lorvevex.Replicator
{
    public enum AuthenticationMode
    {
        Windows = 0,
        Forms = 1,
        Combination = 2
    }
}
