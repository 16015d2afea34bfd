/*
 * Exposes the URL being mapped and its physical path, both fetched lazily from the native context
 * through GetUrlMap. Only the path can be changed; Update sends a new path before the base class
 * flushes output and returns the status.
 */
using System;

namespace MivaVia.Web
{
    public class UrlMapEvent : ContextEvent
    {
        #region Private fields

            private NativeString _mappedUrl;
            private NativeString _mappedPath;

        #endregion

        #region Constructors

            internal UrlMapEvent(NativeContext nativeContext, int urlLength, int pathLength) : base(nativeContext)
            {
                NativeGetter nativeGet = new NativeGetter(Populate);
                // The buffers are sized by the lengths the native side passed in, and they share
                // one getter that fills both.
                _mappedUrl = new NativeString(urlLength, nativeGet);
                _mappedPath = new NativeString(pathLength, nativeGet);
            }

        #endregion

        #region Public properties

            public string MappedUrl
            {
                get
                {
                    return _mappedUrl.Data;
                }
            }

            public string MappedPath
            {
                get
                {
                    return _mappedPath.Data;
                }
                set
                {
                    // A null or empty path throws, so Update never sends an empty mapping.
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentNullException("value", "The physical path cannot be null or empty");
                    }

                    _mappedPath.Data = value;
                }
            }

        #endregion

        #region Private methods

            private void Populate()
            {
                NativeMethods.GetUrlMap(NativeContext, _mappedUrl, _mappedPath);
            }

        #endregion

        #region Internal methods

            internal override FilterStatus Update()
            {
                if (_mappedPath.Setted)
                {
                    // Reads the value back through MappedPath, which returns the assigned string
                    // without a native call.
                    NativeMethods.SetUrlMap(NativeContext, MappedPath);
                }

                return base.Update();
            }

        #endregion
    }
}
