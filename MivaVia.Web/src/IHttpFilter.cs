/*
 * Contract for each configured filter: Init attaches handlers, Dispose runs at shutdown.
 */
namespace MivaVia.Web
{
	public interface IHttpFilter
	{
		void Init(IFilterEvents events);
		void Dispose();
	}
}
