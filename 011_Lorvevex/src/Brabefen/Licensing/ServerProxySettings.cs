using System;
using Brabefen.Licensing.Storage;

namespace Brabefen.Licensing
{
    /// <summary>
    /// Settings of the licence service proxy (<see cref="Brabefen.Licensing.LicenseServer.Server"/>),
    /// read from a string storage. "ServerUrl", when set, is the address the proxy calls in place
    /// of the one it was given.
    /// </summary>
    public class ServerProxySettings
    {
        private readonly StringDataStorage _storage;

        public ServerProxySettings(StringDataStorage storage)
        {
            this._storage = storage;
        }

        /// <summary>
        /// The licence service address from the settings, or null when none is set.
        /// </summary>
        public string ServerUrl
        {
            get { return this._storage.GetValue("ServerUrl"); }
        }
    }
}
