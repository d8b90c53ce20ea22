/*
 * Routes replicator messages to two caller-supplied delegates, one for verbose text and one for
 * plain text, while WriteProgress prints straight to the console. A static flag shared by every
 * instance records that a progress line is open. The first WriteProgress prints the activity name
 * and each later call prints only a dot. This continues until Write or WriteVerbose clears the
 * flag and passes an empty string to the write delegate before its own message.
 */
using System;

namespace Lorvevex.Replicator
{
    public class CmdletOutput : IOutput
    {
        private static bool displayProgress = false;
        private static string progressSymbol = ".";

        private event Action<string> _writeVerbose;
        private event Action<string> _write;

        public CmdletOutput(Action<String> writeVerbose, Action<String> write)
        {
            this._writeVerbose = writeVerbose;
            this._write = write;
        }

        public void WriteVerbose(String format, params object[] array)
        {
            this.WriteVerbose(String.Format(format, array));
        }

        public void WriteVerbose(String message)
        {
            if (this._writeVerbose != null)
            {
                if (displayProgress)
                {
                    displayProgress = false;
                    this._write(String.Empty);
                }
                this._writeVerbose(message);
            }
        }

        public void WriteVerbose()
        {
            this.WriteVerbose(String.Empty);
        }

        public void Write(String message)
        {
            if (this._write != null)
            {
                if (displayProgress)
                {
                    displayProgress = false;
                    this._write(String.Empty);
                }
                this._write(message);
            }
        }

        public void WriteProgress(String activity)
        {
            if (displayProgress == true)
            {
                Console.Write(progressSymbol);
            }
            else
            {
                Console.Write(activity);
                // Later calls print only progressSymbol until a Write or WriteVerbose resets this
                // flag.
                displayProgress = true;
            }
        }
    }
}
