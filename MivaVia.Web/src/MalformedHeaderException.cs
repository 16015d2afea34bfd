/*
 * Raised when a header name is rejected, and carries that name. The message always says the name
 * lacks a trailing colon, and the name survives serialization under the key HeaderName.
 */
using System;
using System.Runtime.Serialization;

namespace MivaVia.Web
{
	[Serializable()]
	public class MalformedHeaderException : Exception
	{
		private string _headerName;

		public MalformedHeaderException()
		{
		}

		public MalformedHeaderException(string headerName) : this(headerName, null)
		{
		}

		/// <summary>
		/// The native error code becomes a NativeException kept as the inner exception.
		/// </summary>
		public MalformedHeaderException(string headerName, int nativeError) : this(headerName, new NativeException(nativeError))
		{
		}

		public MalformedHeaderException(string headerName, Exception innerException) : base(string.Format("The header name '{0}' does not end with colon (:)", headerName), innerException)
		{
			_headerName	= headerName;
		}

		protected MalformedHeaderException(SerializationInfo info, StreamingContext context) : base(info, context) 
		{ 
			_headerName	= info.GetString("HeaderName");
		}

		public string HeaderName
		{
			get
			{
				return _headerName;
			}
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("HeaderName", _headerName);
		}
	}
}
