/*
 * Base class that derived applications extend to supply product names, exception factories and an
 * admin-mode flag. It owns an Impersonator for the anonymous Windows identity, created on first
 * read, and releases it through Dispose(bool).
 */
using System;
using System.Security.Principal;

namespace Lorvevex.Common {
    public abstract class ApplicationRoot : IDisposable {
        private Impersonator _impersonator;

        private bool _disposed;

        internal abstract string ProductName { get; }
        
        internal abstract string ShortProductName { get; }
        
        internal abstract ApplicationException createApplicationException(string Message);
        
        internal abstract ApplicationException createApplicationException(string Message, Exception InnerException);

        /// <summary>
        /// Defaults to false unless a derived class overrides it.
        /// </summary>
        internal virtual bool RunInAdminMode {
            get {
                return false;
            }
        }

        public Impersonator Impersonator {
            get {
                // Later reads return this same instance until disposal clears the field.
                if (this._impersonator == null)
                    this._impersonator = new Impersonator(WindowsIdentity.GetAnonymous());

                return this._impersonator;
            }
        }

        public virtual void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool Disposing) {
            if (!this._disposed) {
                // The impersonator is released only when Disposing is true, and only on the first
                // call, since _disposed blocks repeats.
                if (Disposing && this._impersonator != null) {
                    this._impersonator.Dispose();
                    this._impersonator = null;
                }
            }
            this._disposed = true;
        }
    }
}
