/*
 * Holds the configured HttpFilterElement entries as an add/remove/clear map keyed by each
 * element's Name, so the configuration system can apply add, remove and clear entries by name; it
 * builds items through CreateNewElement and keys them through GetElementKey.
 */
using System.Configuration;

namespace MivaVia.Web.Configuration
{
	[ConfigurationCollection(typeof(HttpFilterElement), CollectionType=ConfigurationElementCollectionType.AddRemoveClearMap)]
	public sealed class HttpFilterCollection : ConfigurationElementCollection
	{
		private static ConfigurationPropertyCollection _properties;

		public HttpFilterCollection()
		{
			_properties	= new ConfigurationPropertyCollection();
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _properties;
			}
		}

		public override ConfigurationElementCollectionType CollectionType
		{
			get
			{
				return ConfigurationElementCollectionType.AddRemoveClearMap;
			}
		}
        
		public HttpFilterElement this[int index]
		{
			get
			{
				return (HttpFilterElement)BaseGet(index);
			}
			// Any element already at that index is removed first, so the new element takes its
			// slot.
			set
			{
				if (BaseGet(index) != null)
				{
					BaseRemoveAt(index);
				}
				BaseAdd(index, value);
			}
		}

		public new HttpFilterElement this[string name]
		{
			get
			{
				return (HttpFilterElement) BaseGet(name);
			}
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new HttpFilterElement();
		}
		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((HttpFilterElement)element).Name;
		}
	}
}
