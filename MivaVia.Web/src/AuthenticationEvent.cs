/*
 * Lets a filter read and replace the user name and password of a request. Both values are fetched
 * lazily from the native context on first read. When Update runs, only the values a handler
 * assigned are written back, before the base class flushes client output and returns the status.
 */
using System;

namespace MivaVia.Web
{
    public class AuthenticationEvent : ContextEvent
    {
        #region Private fields

            private NativeString _username;
            private NativeString _password;

        #endregion

        #region Constructors

            internal AuthenticationEvent(NativeContext nativeContext) : base(nativeContext)
            {
                // Initializes the the user and password
                NativeGetter nativeGet = new NativeGetter(Populate);
                // Both buffers share one getter, so the first read of either one calls GetUserPass
                // with both buffers; each buffer is sized by its native maximum.
                _username = new NativeString(NativeMethods.SF_MAX_USERNAME, nativeGet);
                _password = new NativeString(NativeMethods.SF_MAX_PASSWORD, nativeGet);
            }

        #endregion

        #region Public properties

            public string Username
            {
                get
                {
                    return _username.Data;
                }
                set
                {
                    // Null or empty assignments throw, so a value that has been set is always a
                    // non-empty string.
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentNullException("value", "The username cannot be null or empty");
                    }

                    _username.Data = value;
                }
            }

            public string Password
            {
                get
                {
                    return _password.Data;
                }
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentNullException("value", "The password cannot be null or empty");
                    }

                    _password.Data = value;
                }
            }

        #endregion

        #region Private methods

            private void Populate()
            {
                NativeMethods.GetUserPass(NativeContext, _username, _password);
            }

        #endregion

        #region Internal methods

            internal override FilterStatus Update()
            {
                if (_username.Setted || _password.Setted)
                {
                    // A value a handler did not assign is passed as null, and the native call runs
                    // only when at least one value was assigned.
                    NativeMethods.SetUserPass(NativeContext, _username.Setted ? Username : null, _password.Setted ? Password : null);
                }

                return base.Update();
            }

        #endregion
    }
}
