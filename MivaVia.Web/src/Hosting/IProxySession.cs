namespace MivaVia.Web.Hosting
{
	/// <summary>
	/// Session handle the native host keeps between the notifications of one connection.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public interface IProxySession
	{
	}
}
