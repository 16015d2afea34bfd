/*
 * Exposes an access-denied notification: the mapped URL and physical path come from native buffers
 * sized by the lengths given at construction, while the reason is kept as passed.
 */
namespace MivaVia.Web
{
	public class AccessDeniedEvent : ContextEvent
	{
		private NativeString _mappedUrl;
		private NativeString _mappedPath;
		private AccessDeniedReason _reason;

		internal AccessDeniedEvent(NativeContext nativeContext, int urlLength, int pathLength, AccessDeniedReason reason) : base(nativeContext)
		{
			NativeGetter getter = new NativeGetter(Populate);
			_mappedUrl = new NativeString(urlLength, getter);
			_mappedPath = new NativeString(pathLength, getter);

			_reason = reason;
		}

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
		}

		public AccessDeniedReason Reason
		{
			get
			{
				return _reason;
			}
		}

		/// <summary>
		/// Fills both buffers in one native call, so it serves as the single getter shared by the
		/// two strings.
		/// </summary>
		private void Populate()
		{
			NativeMethods.GetAccessDenied(NativeContext, _mappedUrl, _mappedPath);
		}
	}
}
