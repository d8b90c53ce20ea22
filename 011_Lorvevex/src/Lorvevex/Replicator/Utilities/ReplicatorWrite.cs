/*
 * Routes messages through one static IOutput, a DefaultOutput until SetOutput replaces it
 * process-wide for every later Write and WriteProgress.
 */
namespace Lorvevex.Replicator.Utilities
{
    public class ReplicatorWrite
    {
        private static IOutput _output = new DefaultOutput();

        public static void SetOutput(IOutput output)
        {
            _output = output;
        }

        public static void Write(string message)
        {
            _output.Write(message);
        }

        public static void Write(string message, IOutput output)
        {
            output.Write(message);
        }

        public static void WriteProgress(string activity)
        {
            _output.WriteProgress(activity);
        }
    }
}
