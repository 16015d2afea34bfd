/*
 * Defines the httpFilters configuration section: a default collection of filter elements written
 * directly inside the section, an errorDetail setting that defaults to LocalOnly, and an optional
 * errorPage string. Each property is described twice, once by a static ConfigurationProperty
 * gathered into _properties in the static constructor and once by an attribute. The accessors read
 * and write through the static objects.
 */
using System.ComponentModel;
using System.Configuration;

namespace MivaVia.Web.Configuration
{
    public sealed class HttpFiltersSection : ConfigurationSection
    {
        internal const string PROPERTY_ERROR_DETAIL = "errorDetail";
        internal const string PROPERTY_ERROR_PAGE = "errorPage";

        internal static string FiltersSectionName = "httpFilters";

        #region Private fields
        
            /// <summary>
            /// An empty name makes the filter elements direct children of the section, with no
            /// wrapping element.
            /// </summary>
            private static ConfigurationProperty _propFilters = new ConfigurationProperty("", typeof(HttpFilterCollection), null, ConfigurationPropertyOptions.IsDefaultCollection);
            /// <summary>
            /// With no errorDetail attribute the value is ErrorDetail.LocalOnly; errorPage, below,
            /// defaults to null.
            /// </summary>
            private static ConfigurationProperty _propErrorDetail = new ConfigurationProperty(PROPERTY_ERROR_DETAIL, typeof(ErrorDetail), ErrorDetail.LocalOnly, ConfigurationPropertyOptions.None);
            private static ConfigurationProperty _propErrorPage = new ConfigurationProperty(PROPERTY_ERROR_PAGE, typeof(string), null, ConfigurationPropertyOptions.None);

            private static readonly ConfigurationPropertyCollection _properties;

        #endregion

        #region Constructors
        
            /// <summary>
            /// Runs once, before the type is first used, so every section instance shares the same
            /// three property definitions.
            /// </summary>
            static HttpFiltersSection()
            {   
                _properties = new ConfigurationPropertyCollection();

                _properties.Add(_propFilters);
                _properties.Add(_propErrorDetail);
                _properties.Add(_propErrorPage);
            }

        #endregion

        #region Pubic properties

            [ConfigurationProperty("", IsDefaultCollection = true)]
            public HttpFilterCollection Filters
            {
                // Read-only: the collection itself is returned, so filters are added or removed
                // through it rather than by replacing it.
                get { return (HttpFilterCollection)base[_propFilters]; }
            }

            [ConfigurationProperty(PROPERTY_ERROR_DETAIL, DefaultValue = ErrorDetail.LocalOnly, IsRequired = false)]
            public ErrorDetail ErrorDetail
            {
                get { return (ErrorDetail)base[_propErrorDetail]; }
                set { base[_propErrorDetail] = value; }
            }

            [ConfigurationProperty(PROPERTY_ERROR_PAGE, DefaultValue = null, IsRequired = false)]
            public string ErrorPage
            {
                get { return (string)base[_propErrorPage]; }
                set { base[_propErrorPage] = value; }
            }

        #endregion
    }
}
