/*
 * Exception that carries a native error code, with a message built from that code through
 * NativeMethods.FormatMessage.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace MivaVia.Web
{
    [Serializable()]
    public class NativeException : Exception
    {
        #region Private fields

            /// <summary>
            /// Stays zero for every constructor except the internal one that takes a native error.
            /// </summary>
            private int _nativeError;

        #endregion

        #region Constructors

            public NativeException() : base()
            {
            }

            public NativeException(string message) : base(message)
            {
            }

            internal NativeException(int nativeError) : base(NativeMethods.FormatMessage(nativeError))
            {
                _nativeError = nativeError;
            }

            public NativeException(string message, Exception innerException) : base(message, innerException)
            {
            }

            /// <summary>
            /// Only the base fields are deserialized. NativeError is not part of the serialized
            /// data, so it reads zero after a round trip.
            /// </summary>
            protected NativeException(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }
            
        #endregion

        #region Public properties

            public int NativeError
            {
                get
                {
                    return _nativeError;
                }
            }

        #endregion
    }
}
