namespace MivaVia.Web 
{
    /// <summary>
    /// Header event for the request, adding typed access to the method, URL and version
    /// pseudo-headers.
    /// </summary>
    public class RequestHeadersEvent : HeadersEvent
    {
        #region Constructors

            internal RequestHeadersEvent(NativeContext nativeContext) : base(nativeContext)
            {
            }

        #endregion

        #region Public methods

            public string Method
            {
                // These go through the header cache, so a value set here is read back unchanged
                // before Update.
                get
                {
                    return Headers["method"];
                }
                set
                {
                    Headers["method"] = value;
                }
            }

            public string Url
            {
                get
                {
                    return Headers["URL"];
                }
                set
                {
                    Headers["URL"] = value;
                }
            }

            public string Version
            {
                get
                {
                    return Headers["version"];
                }
                set
                {
                    Headers["version"] = value;
                }
            }

        #endregion
    }
}
