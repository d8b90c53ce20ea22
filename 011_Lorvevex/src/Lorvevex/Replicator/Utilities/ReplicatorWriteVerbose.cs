using Lorvevex.Replicator;

namespace Lorvevex.Replicator.Utilities
{
    public class ReplicatorWriteVerbose
    {
        /// <summary>
        /// Shared by the whole process. SetVerbose replaces it for every later call to the
        /// one-argument overload.
        /// </summary>
        private static IOutput _verbose = new DefaultOutput();

        public static void SetVerbose(IOutput verbose)
        {
            _verbose = verbose;
        }

        /// <summary>
        /// A helper function to send verbose output, so that we don't need to type
        /// the same code all over again
        /// </summary>
        /// <param name="message">message text</param>
        public static void WriteVerbose(string message)
        {
            _verbose.WriteVerbose(message);
        }

        /// <summary>
        /// Writes to the given sink and leaves the shared one untouched.
        /// </summary>
        public static void WriteVerbose(string message, IOutput verbose)
        {
            verbose.WriteVerbose(message);
        }
    }
}
