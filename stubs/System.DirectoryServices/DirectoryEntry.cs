// Stand-in for the IIS metabase that ADSI serves through System.DirectoryServices on Windows.
// The metabase is one XML file, named by the environment variable IIS_METABASE, else metabase.xml
// in the current folder. Each <entry> element's location attribute is the entry's full path,
// and its other attributes are the entry's properties.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace System.DirectoryServices
{
	/// <summary>
	/// DirectoryEntry class: one entry of the metabase file
	/// </summary>
	public class DirectoryEntry : IDisposable
	{
		private string m_path;
		private PropertyCollection m_properties = new PropertyCollection();

		public PropertyCollection Properties
		{
			get
			{
				return m_properties;
			}
		}

		public DirectoryEntry(string path)
		{
			m_path = path;
			XmlElement entry = FindEntry(LoadMetabase());
			if (entry != null)
			{
				foreach (XmlAttribute attribute in entry.Attributes)
				{
					if (attribute.Name != "location")
						m_properties[attribute.Name].Value = attribute.Value;
				}
			}
		}

		/// <summary>
		/// Write this entry's properties into the metabase file as it is now
		/// </summary>
		public void CommitChanges()
		{
			XmlDocument doc = LoadMetabase();
			XmlElement entry = FindEntry(doc);
			if (entry == null)
			{
				entry = doc.CreateElement("entry");
				entry.SetAttribute("location", m_path);
				doc.DocumentElement.AppendChild(entry);
			}
			foreach (KeyValuePair<string, PropertyValueCollection> property in m_properties.m_values)
			{
				// Null values are skipped, so nothing is ever removed; the real class clears a
				// property whose Value is set to null.
				if (property.Value.Value != null)
					entry.SetAttribute(property.Key, property.Value.Value.ToString());
			}
			doc.Save(MetabaseFile);
		}

		public void Dispose()
		{
		}

		private static string MetabaseFile
		{
			get
			{
				return Environment.GetEnvironmentVariable("IIS_METABASE") ?? "metabase.xml";
			}
		}

		private static XmlDocument LoadMetabase()
		{
			XmlDocument doc = new XmlDocument();
			if (File.Exists(MetabaseFile))
				doc.Load(MetabaseFile);
			else
				doc.AppendChild(doc.CreateElement("metabase"));
			return doc;
		}

		private XmlElement FindEntry(XmlDocument doc)
		{
			foreach (XmlElement entry in doc.DocumentElement.SelectNodes("entry"))
			{
				if (entry.GetAttribute("location") == m_path)
					return entry;
			}
			return null;
		}
	}

	/// <summary>
	/// PropertyCollection class: the properties of an entry by name; one that is absent reads null
	/// </summary>
	public class PropertyCollection
	{
		internal Dictionary<string, PropertyValueCollection> m_values = new Dictionary<string, PropertyValueCollection>();

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				if (!m_values.ContainsKey(propertyName))
					m_values[propertyName] = new PropertyValueCollection();
				return m_values[propertyName];
			}
		}
	}

	/// <summary>
	/// PropertyValueCollection class: the value of one property
	/// </summary>
	public class PropertyValueCollection
	{
		public object Value { get; set; }
	}
}
