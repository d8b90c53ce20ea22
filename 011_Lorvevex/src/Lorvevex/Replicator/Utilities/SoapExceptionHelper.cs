/*
 * Reads the detail of a received SoapException back into a message, description, error number and
 * retry flag, and caches the last two. It can also rethrow the fault as a ReplicatorException.
 * Missing or malformed detail parts yield fallback values instead of exceptions.
 */
using System;
using System.Text;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Utilities
{
	public class SoapExceptionHelper
	{
		private System.Web.Services.Protocols.SoapException _soapException;

		private ReplicatorException.ErrorNumber _errorNumber = default(ReplicatorException.ErrorNumber);

		private bool? _retryAllowed = null;

		public string Message
		{
			get
			{
				if (SoapException != null)
				{
					try
					{
						// A missing message node makes InnerText throw NullReferenceException,
						// which is caught so the resource fallback text is returned.
						return SoapException.Detail.SelectSingleNode("message").InnerText;
					}
					catch { ;}
				}
				return ResourceText.GetString("UNABLE_TO_DETERMINE_MESSAGE");
			}
		}

		public string Description
		{
			get
			{
				if (SoapException != null)
				{
					System.Xml.XmlNode descriptionNode = SoapException.Detail.SelectSingleNode("description");
					// A missing description node yields an empty string rather than an exception.
					return descriptionNode != null ? descriptionNode.InnerText : "";
				}
				else
				{
					return "";
				}
			}
		}

        public ReplicatorException.ErrorNumber ErrorNumber
        {
            get
            {
                // The cache test compares against the default value, so a fault whose errorNumber
                // really is the default, or cannot be parsed, is read and parsed again on every
                // access.
                if (this._errorNumber == default(ReplicatorException.ErrorNumber) && this.SoapException != null)
                {
                    try
                    {
                        string innerText = this.SoapException.Detail.SelectSingleNode("errorNumber").InnerText;
                        // A value Enum.Parse rejects leaves the field at its default.
                        this._errorNumber = (Brabefen.Replicator.ReplicatorException.ErrorNumber)Enum.Parse(typeof(Brabefen.Replicator.ReplicatorException.ErrorNumber), innerText);
                    }
                    catch
                    {
                    }
                }
                return this._errorNumber;
            }
        }

        public bool RetryAllowed
        {
            get
            {
                if (!this._retryAllowed.HasValue)
                {
                    // Set to true before parsing, so a missing attribute, a null exception or an
                    // unparsable value all cache true.
                    this._retryAllowed = new bool?(true);
                    try
                    {
                        System.Xml.XmlAttribute itemOf = this.SoapException.Detail.Attributes["RetryAllowed"];
                        this._retryAllowed = new bool?(System.Xml.XmlConvert.ToBoolean(itemOf.Value));
                    }
                    catch
                    {
                    }
                }
                return this._retryAllowed.Value;
            }
        }

        public System.Web.Services.Protocols.SoapException SoapException
        {
            get
            {
                return this._soapException;
            }
        }

        public SoapExceptionHelper(System.Web.Services.Protocols.SoapException SoapException)
        {
            this._soapException = SoapException;
        }

        public void ThrowReplicatorException(bool Retry)
        {
            // The Retry argument replaces whatever RetryAllowed the fault carried; the method
            // always throws.
            ReplicatorException item = new ReplicatorException(this.Message, this.ErrorNumber)
            {
                RetryAllowed = Retry
            };
            throw item;
        }
	}
}
