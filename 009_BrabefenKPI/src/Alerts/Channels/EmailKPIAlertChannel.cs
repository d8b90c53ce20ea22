/*
 * Sends a KPI alert as an HTML email. Each mail setting is read lazily from an attribute of the
 * channel's configuration element and cached in a field. The body template comes from a CDATA
 * section inside that element. SendAlert fills the template through the base class's placeholder
 * replacement and hands the message to an SmtpClient for the configured host.
 */
using System;
using System.Xml;
using System.Net.Mail;

using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;

namespace Brabefen.KPI.Alerts.Channels
{
  [Serializable]
  public class EmailKPIAlertChannel : KPIAlertChannelBase
  {

    /// <summary>
    /// These caches are not serialized, so they start out null after deserialization.
    /// String.IsNullOrEmpty treats null like empty, so the getters read the configuration again.
    /// </summary>
    [NonSerialized]
    private string _emailRecipients = String.Empty;
    [NonSerialized]
    private string _emailSender = String.Empty;
    [NonSerialized]
    private string _emailSubject = String.Empty;
    [NonSerialized]
    private string _emailBodyTemplate = String.Empty;
    [NonSerialized]
    private string _outboundSMTPAddress = String.Empty;
		
		public string EmailRecipients 
    { 
      get 
      {
        // Once a non-empty value is read, it is returned from the field without going back to the
        // XML. A missing attribute yields null, so the lookup repeats on every access.
        if (String.IsNullOrEmpty(_emailRecipients) && ChannelConfigurationAsXml != null)
        {
          _emailRecipients = retrieveSettingFromChannelConfigurationXML<String>("To");
        }
        return _emailRecipients;
      }
    }
		
		public string EmailSender
    { 
      get
      {
        if (String.IsNullOrEmpty(_emailSender) && ChannelConfigurationAsXml != null)
        {          
          _emailSender = retrieveSettingFromChannelConfigurationXML<String>("From");         
        }
        return _emailSender;
      }
    }
		
		public string EmailSubject
    { 
      get
      {
        if (String.IsNullOrEmpty(_emailSubject) && ChannelConfigurationAsXml != null)
        {
          _emailSubject = retrieveSettingFromChannelConfigurationXML<String>("Subject");
        }
        return _emailSubject;
      }
    }
		
		public string EmailBodyTemplate
    { 
      get
      {
        if (String.IsNullOrEmpty(_emailBodyTemplate) && ChannelConfigurationAsXml != null)
        {
          // text() picks the first text-type child. Only when that node is a CDATA section does
          // its value become the template; otherwise the template stays empty.
          XmlNode xmlCDataNode = ChannelConfigurationAsXml.SelectSingleNode("text()");
          if (xmlCDataNode != null)
          {
            if (xmlCDataNode is XmlCDataSection)
            {
              _emailBodyTemplate = ((XmlCDataSection)xmlCDataNode).Value;
            }
          }
        }
        return _emailBodyTemplate;
      }
    }

    public string OutboundSMTPAddress
    {
      get
      {
        if (String.IsNullOrEmpty(_outboundSMTPAddress) && ChannelConfigurationAsXml != null)
        {
          _outboundSMTPAddress = retrieveSettingFromChannelConfigurationXML<String>("OutboundSMTPAddress");
        }
        return _outboundSMTPAddress;
      }
    }
		
		public override void SendAlert(IKPIResultant KPIResult)
    {
      SmtpClient emailClient = new SmtpClient(OutboundSMTPAddress);
      MailMessage email = new MailMessage();
      // Each ';'-separated piece becomes its own MailAddress. An empty piece, such as the one
      // after a trailing ';', fails like any malformed entry and is dropped.
      foreach (string emailRecipient in EmailRecipients.Split(';'))
      {
        try
        {
          email.To.Add(new MailAddress(emailRecipient));
        }
        catch
        {
          //Bad email address, silently ignore it.
        }
      }
      // Unlike the recipients, an empty or malformed sender is not caught, so it stops the send
      // with an exception.
      email.From = new MailAddress(EmailSender);
      email.Subject = EmailSubject;
      email.Body = prepareAlertBody(KPIResult, EmailBodyTemplate);

      // The prepared body is rendered as HTML, and the substituted result values are inserted
      // without encoding.
      email.IsBodyHtml = true;

      emailClient.Send(email);
    }
  }
}
