/*
 * Describes one filter entry in configuration with two required string attributes, name and type;
 * name is the key its collection indexes by.
 */
using System;
using System.Configuration;

namespace MivaVia.Web.Configuration
{
	public sealed class HttpFilterElement : ConfigurationElement
	{
		private const string PROPERTY_NAME		= "name";
		private const string PROPERTY_TYPE		= "type";

		private static ConfigurationProperty _propName	= new ConfigurationProperty(PROPERTY_NAME, typeof(string), null, ConfigurationPropertyOptions.IsRequired);
		private static ConfigurationProperty _propType	= new ConfigurationProperty(PROPERTY_TYPE, typeof(string), null, ConfigurationPropertyOptions.IsRequired);

		private static readonly ConfigurationPropertyCollection _properties;

		/// <summary>
		/// Registers both properties once for the type, so Properties returns the same collection
		/// for every element.
		/// </summary>
		static HttpFilterElement()
		{
			_properties	= new ConfigurationPropertyCollection();
			_properties.Add(_propName);
			_properties.Add(_propType);
		}

		[ConfigurationProperty(PROPERTY_NAME, IsKey=true, IsRequired=true)]
		public string Name
		{
			get
			{
				return (string)base[PROPERTY_NAME];
			}
			set
			{
				base[PROPERTY_NAME]	= value;
			}
		}

		[ConfigurationProperty(PROPERTY_TYPE, IsRequired=true)]
		public string Type
		{
			get
			{
				return base[PROPERTY_TYPE] as string;
			}
			set
			{
				base[PROPERTY_TYPE]	= value;
			}
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _properties;
			}
		}
	}
}
