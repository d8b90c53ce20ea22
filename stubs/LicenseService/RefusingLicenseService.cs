// Stand-in for the licence service licenseservice.asmx (ConvertOldKey, UpdateLicense, GetLicenseData): it refuses every call.
using System;
using System.Net;
using System.Text;

namespace LicenseService
{
    /// <summary>
    /// Listens on the given prefix (default http://127.0.0.1:8091/license/) and answers every SOAP
    /// call with a client fault, the way the licence service answers a key it does not accept. No
    /// key is ever accepted or converted.
    /// </summary>
    public static class RefusingLicenseService
    {
        private const string FAULT =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault>" +
            "<faultcode>soap:Client</faultcode><faultstring>License key is invalid.</faultstring>" +
            "</soap:Fault></soap:Body></soap:Envelope>";

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8091/license/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Licence service stand-in refusing every call at " + prefix);
            byte[] body = Encoding.UTF8.GetBytes(FAULT);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
