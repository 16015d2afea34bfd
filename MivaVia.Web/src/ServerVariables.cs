using System.Collections.Generic;

namespace MivaVia.Web
{
	/// <summary>
	/// Fills the buffers of the NativeStrings that share it in one native call.
	/// </summary>
	internal delegate void NativeGetter();

	/// <summary>
	/// Command server variable names (and what they can be used for).
	/// </summary>
	public static class ServerVariable
	{
		/// <summary>
		/// Returns all HTTP headers in raw form. Each header is terminated by line-feed (0x0A).
		/// </summary>
		public const string ALL_HTTP = "ALL_HTTP";
		/// <summary>
		/// Returns all HTTP headers as they were originally received from the client with one header per line.
		/// </summary>
		public const string ALL_RAW = "ALL_RAW";
		/// <summary>
		/// Returns the IIS 6.0 caller application pool ID.
		/// </summary>
		public const string APP_POOL_ID = "APP_POOL_ID";
		/// <summary>
		/// Returns the metabase path of the application.
		/// </summary>
		public const string APPL_MD_PATH = "APPL_MD_PATH";
		/// <summary>
		/// Returns the physical path corresponding to the application.
		/// </summary>
		public const string APPL_PHYSICAL_PATH = "APPL_PHYSICAL_PATH";
		/// <summary>
		/// The base-64 encoded clear text user password for basic authentication.
		/// This variable is set only if the virtual directory requires basic authentication. IIS uses the same password for both IIS basic authentication and ASP.NET forms authentication, so you must use caution when untrusted users are authenticated with basic authentication.
		/// Do not use this variable for forms authentication.
		/// </summary>
		public const string AUTH_PASSWORD = "AUTH_PASSWORD";
		/// <summary>
		/// Returns the authentication type.
		/// By default, IIS has three separate authentication mechanisms: 
		/// anonymous access, basic authentication, and Windows Integrated Authentication (NTLM or Kerberos). 
		/// However, you can write your own authentication filters. 
		/// Returns either Basic, NTLM, Forms, Passport, Digest, Kerberos, or other.
		/// </summary>
		public const string AUTH_TYPE = "AUTH_TYPE";
		/// <summary>
		/// Returns the authenticated user name. Still does not imply that they have logged on.
		/// </summary>
		public const string AUTH_USER = "AUTH_USER";
		/// <summary>
		/// Returns the raw client certificate in binary ASN.1 format (if a client certificate was sent).
		/// </summary>
		public const string CERT_COOKIE = "CERT_COOKIE";
		/// <summary>
		/// CERT_FLAGS is the only name in this list without a description.
		/// </summary>
		public const string CERT_FLAGS = "CERT_FLAGS";
		/// <summary>
		/// The issuer of the client certificate.
		/// </summary>
		public const string CERT_ISSUER = "CERT_ISSUER";
		/// <summary>
		/// The number of bits in the server certificate private keys.
		/// </summary>
		public const string CERT_KEYSIZE = "CERT_KEYSIZE";
		/// <summary>
		/// The number of bits in the server certificate private keysc.
		/// </summary>
		public const string CERT_SECRETKEYSIZE = "CERT_SECRETKEYSIZE";
		/// <summary>
		/// The serial number of the client AUTH_CERTIFICATE.
		/// </summary>
		public const string CERT_SERIALNUMBER = "CERT_SERIALNUMBER";
		/// <summary>
		/// The issuer field of the server AUTH_CERTIFICATE.
		/// </summary>
		public const string CERT_SERVER_ISSUER = "CERT_SERVER_ISSUER";
		/// <summary>
		/// The subject field of the server AUTH_CERTIFICATE
		/// </summary>
		public const string CERT_SERVER_SUBJECT = "CERT_SERVER_SUBJECT";
		/// <summary>
		/// The subject of the ndClientCertificate. One may inquire after any field of a subject by means of 
		/// adding the field as a suffix to the CERT_SUBJECT variable. 
		/// The fields are distinguished by a slash '/' e.g.: SERVER_VARIABLE( "CERT_SUBJECT/GN" ).
        /// 
		/// The valid fields are as follows: C, O, OU, CN, Title,, SP, Email.
		/// </summary>
		public const string CERT_SUBJECT = "CERT_SUBJECT";
		/// <summary>
		/// The size of the entity-body.
		/// </summary>
		public const string CONTENT_LENGTH = "CONTENT_LENGTH";
		/// <summary>
		/// Also known as the MIME type. The client sets this value and it is not always reliable.
		/// </summary>
		public const string CONTENT_TYPE = "CONTENT_TYPE";
		/// <summary>
		/// The contractual version of the CGI specification to which the server complies.
		/// </summary>
		public const string GATEWAY_INTERFACE = "GATEWAY_INTERFACE";
		/// <summary>
		/// Returns the value of the HTTP Accept header.
		/// </summary>
		public const string HTTP_ACCEPT = "HTTP_ACCEPT";
		/// <summary>
		/// Returns the value of the HTTP Accept-Encoding header.
		/// </summary>
		public const string HTTP_ACCEPT_ENCODING = "HTTP_ACCEPT_ENCODING";
		/// <summary>
		/// Returns the value of the HTTP Accept-Language header.
		/// </summary>
		public const string HTTP_ACCEPT_LANGUAGE = "HTTP_ACCEPT_LANGUAGE";
		/// <summary>
		/// Returns the value of the HTTP Connection header. 
		/// The possible values include Keep-Alive, TE, and HTTP/1.1.
		/// </summary>
		public const string HTTP_CONNECTION = "HTTP_CONNECTION";
		/// <summary>
		/// Returns a string containing all cookies sent by a browser in a request.
		/// </summary>
		public const string HTTP_COOKIE = "HTTP_COOKIE";
		/// <summary>
		/// Returns the value of the HTTP Host header (including the port being used).
		/// </summary>
		public const string HTTP_HOST = "HTTP_HOST";
		/// <summary>
		/// The method used to make the HTTP request to the server. Commonly GET or POST.
		/// </summary>
		public const string HTTP_METHOD = "HTTP_METHOD";
		/// <summary>
		/// Returns the URL of the requested resource.
		/// </summary>
		public const string HTTP_REFERER = "HTTP_REFERER";
		/// <summary>
		/// Returns the URL for the current HTTP request, whether initiated on the server or the browser.
		/// </summary>
		public const string HTTP_URL = "HTTP_URL";
		/// <summary>
		/// Returns a string identifying the browser type.
		/// </summary>
		public const string HTTP_USER_AGENT = "HTTP_USER_AGENT";
		/// <summary>
		/// The version number of the HTTP protocol used for this request.
		/// </summary>
		public const string HTTP_VERSION = "HTTP_VERSION";
		/// <summary>
		/// Indicates whether the request came in via HTTP or HTTPS. Returns values of ON or OFF.
		/// </summary>
		public const string HTTPS = "HTTPS";
		/// <summary>
		/// The number of bits in the server certificate public keys.
		/// </summary>
		public const string HTTPS_KEYSIZE = "HTTPS_KEYSIZE";
		/// <summary>
		/// The amount of bits in the server certificate private keys.
		/// </summary>
		public const string HTTPS_SECRETKEYSIZE = "HTTPS_SECRETKEYSIZE";
		/// <summary>
		/// Returns the issuer field of the server AUTH_CERTIFICATE.
		/// </summary>
		public const string HTTPS_SERVER_ISSUER = "HTTPS_SERVER_ISSUER";
		/// <summary>
		/// Returns the subject field of the server AUTH_CERTIFICATE.
		/// </summary>
		public const string HTTPS_SERVER_SUBJECT = "HTTPS_SERVER_SUBJECT";
		/// <summary>
		/// Returns an empty string if the web site is not running on a Web farm or Web garden. 
		/// If the current site is part of a Web farm or Web garden, returns the IIS6 application pool worker process identifier.
		/// </summary>
		public const string INSTANCE_ID = "INSTANCE_ID";
		/// <summary>
		/// The metabose path for the instance of IIS that responds to the request.
		/// </summary>
		public const string INSTANCE_META_PATH = "INSTANCE_META_PATH";
		/// <summary>
		/// The server IP address of the connection.
		/// </summary>
		public const string LOCAL_ADDR = "LOCAL_ADDR";
		/// <summary>
		/// The Windows NT account token that the user is logged into.
		/// </summary>
		public const string LOGON_USER = "LOGON_USER";
		/// <summary>
		/// Returns additional path information, as given by the client. 
		/// This consists of and item that follows the URL.
		/// </summary>
		public const string PATH_INFO = "PATH_INFO";
		/// <summary>
		/// Returns a translated version of PATH_INFO that takes the path and performs any necessary virtual-to-physical mapping.
		/// </summary>
		public const string PATH_TRANSLATED = "PATH_TRANSLATED";
		/// <summary>
		/// The information stored after the question mark in the URL.
		/// </summary>
		public const string QUERY_STRING = "QUERY_STRING";
		/// <summary>
		/// The IP address of the remote host making the request.
		/// </summary>
		public const string REMOTE_ADDR = "REMOTE_ADDR";
		/// <summary>
		/// The name of the remote host that made the request.
		/// </summary>
		public const string REMOTE_HOST = "REMOTE_HOST";
		/// <summary>
		/// The port number on the client system that is being used to communicate with the server.
		/// </summary>
		public const string REMOTE_PORT = "REMOTE_PORT";
		/// <summary>
		/// Returns the user name of the user making the request. 
		/// This will precede the AUTH_USER logon as in computer_name\username.
		/// </summary>
		public const string REMOTE_USER = "REMOTE_USER";
		/// <summary>
		/// The method used to make the HTTP request. Most commonly GET or POST.
		/// </summary>
		public const string REQUEST_METHOD = "REQUEST_METHOD";
		/// <summary>
		/// A virtual path to the script being executed, used for self-referencing URLs.
		/// </summary>
		public const string SCRIPT_NAME = "SCRIPT_NAME";
		/// <summary>
		/// Takes the path in SCRIPT_NAME and performs any necessary virtual-to-physical mapping on it.
		/// </summary>
		public const string SCRIPT_TRANSLATED = "SCRIPT_TRANSLATED";
		/// <summary>
		/// The server's host name, DNS alias, or IP address as it would appear in self-referencing URLs.
		/// </summary>
		public const string SERVER_NAME = "SERVER_NAME";
		/// <summary>
		/// The port number on the server that the request was sent to.
		/// </summary>
		public const string SERVER_PORT = "SERVER_PORT";
		/// <summary>
		/// Returns 1 if the request is being handled on the secure port and 0 if the request is not being handled on the secure port.
		/// </summary>
		public const string SERVER_PORT_SECURE = "SERVER_PORT_SECURE";
		/// <summary>
		/// The name and revision of the information protocol the request came in with.
		/// </summary>
		public const string SERVER_PROTOCOL = "SERVER_PROTOCOL";
		/// <summary>
		/// The name and version of the server software that is answering the request (and running the gateway).
		/// </summary>
		public const string SERVER_SOFTWARE = "SERVER_SOFTWARE";
		/// <summary>
		/// The processed virtual path of the requested URL.
		/// </summary>
		public const string SSI_EXEC_DISABLED = "SSI_EXEC_DISABLED";
		/// <summary>
		/// The raw XRL requested. The HTTP_URL is the encoded version of this item.
		/// </summary>
		public const string UNENCODED_URL = "UNENCODED_URL";
		/// <summary>
		/// Returns the account used for anonymous access. This variable is only available when running IIS in a secure configuration.
		/// </summary>
		public const string UNMAPPED_REMOTE_USER = "UNMAPPED_REMOTE_USER";
		/// <summary>
		/// The virtual base path of the requested URL (excluding the server name port number and protocol).
		/// </summary>
		public const string URL = "URL";
		/// <summary>
		/// Additional path information, as given by the client. 
		/// </summary>
		public const string URL_PATH_INFO = "URL_PATH_INFO";
	}

	/// <summary>
	/// Provides indexed and named access to Http connection variables.
	/// </summary>
	public class ServerVariables
	{
		/// <summary>
		/// The native context that every uncached lookup is passed to.
		/// </summary>
		private NativeContext _nativeContext;

		/// <summary>
		/// A lookup for use with calls to GetVariable (which are native and thus rather expensive) to
		/// avoid calling the native functions multiple times (e.g. an expensive scenario)
		/// </summary>
		private Dictionary<string,string> _getCollection;

		/// <summary>
		/// One instance caches values for a single native context; reusing it for another context
		/// would return stale values.
		/// </summary>
		internal ServerVariables(NativeContext nativeContext)
		{
			_nativeContext = nativeContext;

			// The initial capacity of 30 only sizes the table in advance; more names can still be
			// added.
			_getCollection = new Dictionary<string, string>(NativeMethods.MIN_VARIABLE_COUNT);
		}

		/// <summary>
		/// Returns the server variable using the specified index.
		/// </summary>
		/// <param name="name">The name of the server variable.</param>
		/// <returns>The string value of the server variable.</returns>
		public string Get(string name)
		{
			// Only the first request for a name reaches native code; later requests, including
			// those whose stored value is null, read the cache.
			if(!_getCollection.ContainsKey(name))
			{
				// Keys are compared case-sensitively, so "url" and "URL" are fetched and cached
				// separately.
				_getCollection[name] = NativeMethods.GetVariable(_nativeContext, name);
			}

			// A null name makes the dictionary throw ArgumentNullException before any native call.
			return _getCollection[name];
		}

		/// <summary>
		/// Returns the server variable using the specified index.
		/// </summary>
		/// <param name="name">The name of the server variable.</param>
		/// <returns>The string value of the server variable.</returns>
		public string this[string name]
		{
			// Same lookup and caching as Get.
			get
			{
				return Get(name);
			}
		}
	}
}
