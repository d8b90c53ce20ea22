/*
 * Builds and sends one HTML email through the SMTP host named by the PublishServer given at
 * construction. Callers set From and Subject, add recipients with AddTo and the body with
 * SetHtmlBody, then call Send, which creates the client and the message only at that point from
 * the stored values.
 */
using System;
using System.Collections;
using System.Net.Mail;

namespace Lorvevex.Replicator.Utilities
{
public class Email
    {
        PublishServer _publishServer;
        String _from = String.Empty;
        String _subject = String.Empty;
        /// <summary>
        /// Keyed by friendly name with the address as value, so a second AddTo with the same name
        /// makes Hashtable.Add throw.
        /// </summary>
        Hashtable _toAddress = new Hashtable();
        String _htmlBody = String.Empty;
        internal Email (PublishServer PublishServer){
        	_publishServer = PublishServer;        
        }
        public String From{
            get{return _from;}
            set{_from = value;}
        }
        public String Subject{
            get{return _subject;}
            set{_subject = value;}
        }
        public void AddTo(String friendlyName, String emailAddress){
            if (emailAddress != null && emailAddress.Length > 0){
                _toAddress.Add(friendlyName,emailAddress);
            }else{
                throw new Exception("Bad email address.");
            }            
        }
        public void SetHtmlBody(string html)
        {
            _htmlBody = html;
        }
        public bool Send()
        {
            SmtpClient smtpClient = new System.Net.Mail.SmtpClient(_publishServer.OutboundSMTPAddress);  
            MailMessage message = new MailMessage();
            foreach (DictionaryEntry o in _toAddress)
            {
                try
                {
                    // A recipient whose address MailAddress rejects is skipped, so the message can
                    // go out to fewer people than were added.
                    message.To.Add(new MailAddress(o.Value.ToString(), o.Key.ToString())); 
                }
                catch{}
            }

            message.From = new MailAddress(_from);
            message.Subject = _subject;
            message.Body = _htmlBody;
            message.IsBodyHtml = true;

            smtpClient.Send(message);   
            // Returns true whenever it returns; a failed send surfaces as an exception from
            // SmtpClient.Send instead.
            return true;      
        }
        
    }
}
