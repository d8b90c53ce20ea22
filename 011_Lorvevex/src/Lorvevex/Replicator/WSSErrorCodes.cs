/*
 * Named numeric error codes, of which SaveConflict is the only one.
 */
namespace Lorvevex.Replicator
{
    internal enum WSSErrorCodes
    {
        SaveConflict = -2130575305
    }
}
