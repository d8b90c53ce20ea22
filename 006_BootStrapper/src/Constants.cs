/*
 * Shared text for message box captions and the administrator-rights error.
 */
namespace BootStrapper
{
    public class Constants
    {
        public const string PRODUCT_NAME = "Brabefen Replicator";

        public const string ELEVATED_PERMISSIONS_MESSAGE = "This requires elevated permissions to run.";

    }
}
