/*
 * Holds a UNC path with its user name and password. The password is stored as plain text and
 * passes through Security only when read or written via EncryptedUncPassword.
 */
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator
{
    public class UNCDefaultPath
    {
        private string _uncPath = string.Empty;
        private string _uncUserName = string.Empty;
        private string _uncPassword = string.Empty;

        public string UNCPath
        {
            get { return _uncPath; }
            set { _uncPath = value; }
        }

        public string UNCUserName
        {
            get { return _uncUserName; }
            set { _uncUserName = value; }
        }

        public string UNCPassword
        {
            get { return _uncPassword; }
            set { _uncPassword = value; }
        }

        public string EncryptedUncPassword
        {
            // The password is encrypted afresh on every read, and each result starts with the ENC:
            // tag.
            get { return Security.EncryptMessage(_uncPassword); }
            set { _uncPassword = Security.DecryptMessage(value); }
        }
    }
}
