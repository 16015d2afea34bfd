/*
 * Gathers HTTP header names as string constants so callers don't spell them by hand. Each public
 * name ends in a colon, for example Host is "Host:", so the colon is part of the name passed on;
 * request headers come first, then general headers, then response headers.
 */
using System;

namespace MivaVia.Web
{
	public static class HttpHeader
	{
		/// <summary>
		/// These four internal names have no colon and stay inside the assembly; they stand for the
		/// method, URL, version and status rather than named header fields.
		/// </summary>
		internal const string Method = "method";
		internal const string Url = "URL";
		internal const string Version = "version";
		internal const string Status = "status";
		public const string Accept					= "Accept:";
		public const string AcceptCharset			= "Accept-Charset:";
		public const string AcceptEncoding			= "Accept-Encoding:";
		public const string AcceptLanguage			= "Accept-Language:";
		public const string Authorization			= "Authorization:";
		public const string Expect					= "Expect:";
		public const string From					= "From:";
		public const string Host					= "Host:";
		public const string IfMatch					= "If-Match:";
		public const string IfModifiedSince			= "If-Modified-Since:";
		public const string IfNoneMatch				= "If-None-Match:";
		public const string IfRange					= "If-Range:";
		public const string IfUnmodifiedSince		= "If-Unmodified-Since:";
		public const string MaxForwards				= "Max-Forwards:";
		public const string ProxyAuthorization		= "Proxy-Authorization:";
		public const string Range					= "Range:";
		public const string Referer					= "Referer:";
		public const string TE						= "TE:";
		public const string UserAgent				= "User-Agent:";
		public const string CacheControl			= "Cache-Control:";
		public const string Connection				= "Connection:";
		public const string Date					= "Date:";
		public const string Pragma					= "Pragma:";
		public const string Trailer					= "Trailer:";
		public const string TransferEncoding		= "Transfer-Encoding:";
		public const string Upgrade					= "Upgrade:";
		public const string Via						= "Via:";
		public const string Warning					= "Warning:";
		public const string AcceptRanges			= "Accept-Ranges:";
		public const string Age						= "Age:";
		public const string ETag					= "ETag:";
		public const string Location				= "Location:";
		public const string ProxyAuthenticate		= "Proxy-Authenticate:";
		public const string RetryAfter				= "Retry-After:";
		public const string Server					= "Server:";
		public const string Vary					= "Vary:";
		public const string WWWAuthenticate			= "WWW-Authenticate:";
	}
}
