namespace Brabefen.Replicator.EntityOperations
{
}
