namespace MivaVia.Web.Configuration
{
    /// <summary>
    /// Provides access to the values of the 'errorDetail' attribute of the 
    /// httpFilters configuration element.
    /// </summary>
    public enum ErrorDetail
    {
        /// <summary>
        /// Specifies that the framework will never display error details.
        /// </summary>
        Off = 0,

        /// <summary>
        /// Specifies that the framework will always display error details.
        /// </summary>
        On = 1,

        /// <summary>
        /// Specifies that the framework will only display error details
        /// if the request is from a local address (prevents remote clients
        /// from seeing details).
        /// </summary>
        LocalOnly = 2
    }
}
