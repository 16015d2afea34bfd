/*
 * Exposes the Windows account of an authenticated request on top of the request-header event. It
 * builds a WindowsIdentity from the native token only when LogonUser is first read, caches it, and
 * releases it through Dispose.
 */
using System;
using System.Security.Principal;

namespace MivaVia.Web
{
    public class AuthCompleteEvent : RequestHeadersEvent, IDisposable
    {
        #region Private fields

            private IntPtr _token; 
            private WindowsIdentity _identity;
            private bool _disposed;

        #endregion

        #region Constructors

            internal AuthCompleteEvent(NativeContext nativeContext, IntPtr token) : base(nativeContext)
            {
                _token = token;
            }

        #endregion

        #region Public properties

            public WindowsIdentity LogonUser
            {
                get
                {
                    if (_identity == null)
                    {
                        // Read the variables
                        string logonUser = ServerVariables[ServerVariable.LOGON_USER];
                        string authType = ServerVariables[ServerVariable.AUTH_TYPE];

                        // Check if the user is authenticated
                        bool impersonated = !string.IsNullOrEmpty(logonUser) || (!string.IsNullOrEmpty(authType) && !authType.ToLower().Equals("basic"));

                        // The last argument marks the identity as authenticated. It is true for
                        // any non-empty LOGON_USER. With an empty LOGON_USER it is true for
                        // AUTH_TYPE "Negotiate", and false for "Basic" in any case or for an empty
                        // AUTH_TYPE, which is passed as an empty string.
                        _identity = new WindowsIdentity(_token, string.IsNullOrEmpty(authType) ? string.Empty : authType, WindowsAccountType.Normal, impersonated);
                    }

                    return _identity;
                }
            }

        #endregion

        #region IDisposable implementation

            protected virtual void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    // Only an identity that LogonUser actually created is disposed, and _disposed
                    // makes repeated Dispose calls do nothing.
                    if (disposing && _identity != null)
                    {
                        _identity.Dispose();
                    }

                    _disposed = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

        #endregion
    }
}
