// Stand-in for the IIS metabase as ADSI shows it (System.DirectoryServices.DirectoryEntry on
// IIS://localhost/W3SVC), with only the members the registration program calls. The W3SVC tree is
// kept in one XML file, named by the environment variable IIS_METABASE (by default iis-metabase.xml
// in the user's local application data folder): each element is a node, its element name the node's
// class, its "name" attribute the node's name and its other attributes the node's properties. A
// missing file starts as a fresh W3SVC with site 1. Created nodes and set properties reach the file
// on CommitChanges; deletions at once. Entries reached from one another share one tree, and each
// write saves that whole tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		private const string Root = "IIS://localhost/";

		private readonly string _file;
		private readonly XDocument _document;
		private readonly XElement _element;

		public DirectoryEntry(string path)
		{
			_file = Environment.GetEnvironmentVariable("IIS_METABASE");
			if (string.IsNullOrEmpty(_file))
				_file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iis-metabase.xml");
			_document = File.Exists(_file) ? XDocument.Load(_file)
				: new XDocument(new XElement("IIsWebService", new XAttribute("name", "W3SVC"), new XElement("IIsWebServer", new XAttribute("name", "1"))));
			if (!path.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Not a metabase path: " + path);
			string[] names = path.Substring(Root.Length).Split('/');
			_element = Named(new XElement[] { _document.Root }, names[0], path);
			foreach (string name in names.Skip(1))
				_element = Named(_element.Elements(), name, path);
		}

		private DirectoryEntry(string file, XDocument document, XElement element)
		{
			_file = file;
			_document = document;
			_element = element;
		}

		private static XElement Named(IEnumerable<XElement> elements, string name, string path)
		{
			XElement found = elements.FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
			if (found == null)
				throw new ArgumentException("No metabase node at " + path);
			return found;
		}

		public IEnumerable<DirectoryEntry> Children
		{
			get { return _element.Elements().Select(e => new DirectoryEntry(_file, _document, e)).ToList(); }
		}

		public string SchemaClassName
		{
			get { return _element.Name.LocalName; }
		}

		public string Name
		{
			get { return (string)_element.Attribute("name"); }
		}

		/// <summary>
		/// "Create" (class, name) adds a child node and returns it; "Delete" (class, name) removes one.
		/// </summary>
		public object Invoke(string methodName, params object[] args)
		{
			string schemaClassName = (string)args[0];
			string name = (string)args[1];
			if (methodName == "Create")
			{
				XElement child = new XElement(schemaClassName, new XAttribute("name", name));
				_element.Add(child);
				return new DirectoryEntry(_file, _document, child);
			}
			if (methodName == "Delete")
			{
				Named(_element.Elements(schemaClassName), name, name).Remove();
				CommitChanges();
				return null;
			}
			throw new NotSupportedException(methodName);
		}

		/// <summary>
		/// Null when the node has no such property.
		/// </summary>
		public object InvokeGet(string propertyName)
		{
			return (string)_element.Attribute(propertyName);
		}

		public void InvokeSet(string propertyName, params object[] args)
		{
			_element.SetAttributeValue(propertyName, args[0]);
		}

		public void CommitChanges()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file)));
			_document.Save(_file);
		}

		public void Close()
		{
		}
	}
}
