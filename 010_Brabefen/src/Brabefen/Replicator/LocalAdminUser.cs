/*
 * Holds a local admin user name and a password kept in plain form, while EncryptedPassword
 * encrypts it through Security on every read and decrypts into the stored password on every write.
 */
namespace Brabefen.Replicator
{
    using Brabefen.Replicator.Utilities;
    
    public class LocalAdminUser
    {
        private string name;
        private string password;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public string EncryptedPassword
        {
            get
            {
                return Security.EncryptMessage(password);
            }
            set
            {
                password = Security.DecryptMessage(value);
            }
        }
    }
}
