using System;
using System.IO;
using System.Xml;

namespace Lorvevex.Replicator.Jobs
{
    /// <summary>
    /// Checks for the user mapping jobs: the user mapping XML file (a UserMappings root of User
    /// elements carrying OldUser and NewUser attributes), account names and the save path.
    /// </summary>
    public class UserMappingHelper
    {
        private const string ROOT_ELEMENT_NAME = "UserMappings";
        private const string USER_ELEMENT_NAME = "User";
        private const string DEFAULT_FILE_NAME = "UserMappings.xml";

        /// <summary>
        /// Characters that no account name holds (the backslash only separates the domain).
        /// </summary>
        private static readonly char[] INVALID_USERNAME_CHARACTERS = "\"/[]:;|=,+*?<>".ToCharArray();

        private string _errorMsg = String.Empty;

        /// <summary>
        /// Why the last IsValidXML call failed.
        /// </summary>
        public string ErrorMsg
        {
            get { return _errorMsg; }
        }

        /// <summary>
        /// True when the file is a UserMappings element holding only User elements.
        /// </summary>
        public bool IsValidXML(string Path)
        {
            _errorMsg = String.Empty;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(Path);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                return false;
            }

            if (doc.DocumentElement.Name != ROOT_ELEMENT_NAME)
            {
                _errorMsg = String.Format("The root element is {0}, not {1}.", doc.DocumentElement.Name, ROOT_ELEMENT_NAME);
                return false;
            }

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name != USER_ELEMENT_NAME)
                {
                    _errorMsg = String.Format("The element {0} is not allowed in {1}.", node.Name, ROOT_ELEMENT_NAME);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True for an account name, with or without its domain (DOMAIN\user).
        /// </summary>
        public bool IsValidUsername(string Username)
        {
            if (String.IsNullOrEmpty(Username) || Username.IndexOfAny(INVALID_USERNAME_CHARACTERS) >= 0)
            {
                return false;
            }

            string[] parts = Username.Split('\\');
            if (parts.Length > 2)
            {
                return false;
            }
            foreach (string part in parts)
            {
                if (part.Trim().Length == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The full path to save to: a relative path is taken from the current directory, no path
        /// gives UserMappings.xml there. Throws when the folder does not exist.
        /// </summary>
        public string IsValidPath(string Path)
        {
            if (String.IsNullOrEmpty(Path))
            {
                Path = DEFAULT_FILE_NAME;
            }

            string fullPath;
            try
            {
                fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Directory.GetCurrentDirectory(), Path));
            }
            catch (Exception ex)
            {
                throw new Exception("SavePath parameter is invalid. Please try again. ERROR: " + ex.Message);
            }

            if (!Directory.Exists(System.IO.Path.GetDirectoryName(fullPath)))
            {
                throw new Exception("SavePath folder does not exist. Please try again.");
            }
            return fullPath;
        }
    }
}
