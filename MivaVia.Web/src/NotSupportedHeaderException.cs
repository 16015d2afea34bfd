/*
 * Exception for a header name the HTTP version does not accept. It keeps the name and, in the
 * native-error constructor, wraps the code in a NativeException as the inner exception.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace MivaVia.Web
{
    [Serializable()]
    public class NotSupportedHeaderException : Exception
    {
        #region Private fields

            private string _headerName;

        #endregion

        #region Constructors

            public NotSupportedHeaderException() : base()
            {
            }

            public NotSupportedHeaderException(string message) : base(message)
            {
            }

            /// <summary>
            /// For example, a name X with a native error gives the message "The header name 'X' is
            /// not supported by the HTTP version" and an inner NativeException holding the code.
            /// </summary>
            public NotSupportedHeaderException(string headerName, int nativeError) : base(string.Format("The header name '{0}' is not supported by the HTTP version", headerName), new NativeException(nativeError))
            {
                _headerName = headerName;
            }
        
            public NotSupportedHeaderException(string message, Exception innerException) : base(message, innerException)
            {
            }

            protected NotSupportedHeaderException(SerializationInfo info, StreamingContext context) : base(info, context)
            {
                // HeaderName is restored from the value GetObjectData stores below, so both must
                // keep the same key.
                _headerName = info.GetString("HeaderName");
            }

        #endregion

        #region Public properties

            public string HeaderName
            {
                get
                {
                    return _headerName;
                }
            }

        #endregion

        #region Public methods

            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                base.GetObjectData(info, context);
                info.AddValue("HeaderName", _headerName);
            }

        #endregion
    }
}
