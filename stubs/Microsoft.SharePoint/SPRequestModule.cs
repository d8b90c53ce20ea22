// Stands in for Microsoft.SharePoint.ApplicationRuntime.SPRequestModule with the web front end's Windows sign-in: the user of a request, signed in by HTTP Basic against this machine's accounts (the advapi32 LogonUser stand-in, stubs/Win32).
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    /// <summary>
    /// Signs in the user of each request ("DOMAIN\user" or "user" and the password, sent as HTTP Basic); a request
    /// without an account that signs in is answered 401 with a Basic challenge, as a web application without
    /// anonymous access answers it.
    /// </summary>
    public sealed class SPRequestModule : IHttpModule
    {
        private const int LOGON32_LOGON_NETWORK = 3;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        public void Init(HttpApplication application) { application.AuthenticateRequest += Authenticate; }

        public void Dispose() { }

        private static void Authenticate(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            string name = SignIn(application.Request.Headers["Authorization"]);
            if (name != null)
            {
                application.Context.User = new GenericPrincipal(new GenericIdentity(name, "Basic"), new string[0]);
                return;
            }
            application.Response.StatusCode = 401;
            application.Response.AddHeader("WWW-Authenticate", "Basic realm=\"" + application.Request.Url.Authority + "\"");
            application.CompleteRequest();
        }

        /// <summary>The login name ("DOMAIN\user", the domain being this machine) of the account the header signs in, or null.</summary>
        private static string SignIn(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            string pair;
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
            catch (FormatException) { return null; }
            int colon = pair.IndexOf(':');
            if (colon < 0) return null;
            string account = pair.Substring(0, colon);
            int slash = account.IndexOf('\\');
            string domain = slash < 0 ? null : account.Substring(0, slash);
            string user = account.Substring(slash + 1);
            IntPtr token;
            if (!LogonUser(user, domain, pair.Substring(colon + 1), LOGON32_LOGON_NETWORK, 0, out token)) return null;
            return Environment.UserDomainName + "\\" + user;
        }
    }
}
