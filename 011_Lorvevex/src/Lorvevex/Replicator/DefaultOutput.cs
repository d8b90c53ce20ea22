/*
 * Sends every message straight to the console: the verbose overloads end with a newline, Write
 * does not, and progress reports are dropped.
 */
using System;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Used by the power shell to send messages
    /// </summary>
    public class DefaultOutput : IOutput
    {
        public void WriteVerbose(String format, params object[] array)
        {
            // Uses composite formatting, so placeholders such as {0} index into array.
            Console.WriteLine(format, array);           
        }

        public void WriteVerbose(String message)
        {
            Console.WriteLine(message);
        }

        public void WriteVerbose()
        {
            Console.WriteLine();
        }

        public void Write(String message)
        {
            Console.Write(message);
        }

        public void WriteProgress(String activity)
        {
            return;
        }

    }
}
