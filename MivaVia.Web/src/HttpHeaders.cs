using System;
using System.Collections.Generic;

namespace MivaVia.Web
{
    /// <summary>
    /// Header access for one event. Reads are cached per name, and writes are recorded so
    /// HeadersEvent.Update can send them to the server.
    /// </summary>
    public class HttpHeaders
    {
        #region Private fields

            private NativeContext _nativeContext;
            
            private Dictionary<string, string> _setCollection;
            private Dictionary<string, string> _getCollection;

        #endregion

        #region Constructors

            internal HttpHeaders(NativeContext nativeContext, Dictionary<string, string> setCollection)
            {
                _nativeContext = nativeContext;
                _setCollection = setCollection;
                _getCollection = new Dictionary<string, string>(NativeMethods.MIN_HEADER_COUNT);
            }

        #endregion

        #region Public methods

            private void ThrowOnBadFormat(string headerName)
            {
                // Allowed names are the pseudo-headers method, URL, version and status, or names
                // ending in a colon such as "Host:". The check is case-sensitive. A null name throws
                // NullReferenceException.
                if (!headerName.Equals(HttpHeader.Method) && !headerName.Equals(HttpHeader.Url) && !headerName.Equals(HttpHeader.Version) && !headerName.Equals(HttpHeader.Status) && !headerName.EndsWith(":"))
                {
                    throw new MalformedHeaderException(headerName);
                }
            }

            public string Get(string name)
            {
                // Make sure that the header has a valid format
                ThrowOnBadFormat(name);

                // Check if the header was not already queried
                if (!_getCollection.ContainsKey(name))
                {
                    // The native value is fetched once per name. Later reads, even after a Set,
                    // come from this cache.
                    _getCollection[name] = NativeMethods.GetHeader(_nativeContext, name);
                }

                return _getCollection[name];
            }

            private void AddSet(string name, string value)
            {
                // Make sure that the header has a valid format
                ThrowOnBadFormat(name);

                // Add the value to the collections
                _setCollection[name] = value;
                // Mirrors the write into the read cache so Get returns the new value before Update
                // runs.
                _getCollection[name] = value;
            }

            public void Add(string name, string value)
            {
                AddSet(name, value);
            }

            /// <summary>
            /// Set behaves exactly like Add: both replace any earlier value for the name.
            /// </summary>
            public void Set(string name, string value)
            {   
                AddSet(name, value);
            }

            public void Remove(string name)
            {
                // Make sure that the header has a valid format
                ThrowOnBadFormat(name);

                // Save the header
                _setCollection[name] = string.Empty;
                // Removal is recorded as an empty value, which Update passes to the server like
                // any other set.
                _getCollection[name] = string.Empty;
            }
            
            public string this[string name]
            {
                get { return Get(name); }
                set { Set(name, value); }
            }

        #endregion
    }
}
