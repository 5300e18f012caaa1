using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CTS.Common.Serialization
{
	/// <summary>
	/// Reads a property set: the root element names the class by its full type name, each child element one
	/// of its properties. Static properties are set on the class that the running code uses.
	/// </summary>
	public class XmlDeserializer : IDisposable
	{
		/// <summary>skip a class or value that can't be found or converted instead of throwing</summary>
		public bool IgnoreCreationErrors { get; set; }

		public object Deserialize(string xml)
		{
			var root = XElement.Parse(xml);
			var typeName = root.Name.LocalName;
			var type = typeof(XmlDeserializer).Assembly.GetType(typeName)
				?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
			if (type == null)
			{
				if (IgnoreCreationErrors) return null;
				throw new TypeLoadException($"property set class '{typeName}' not found");
			}
			var o = Activator.CreateInstance(type);
			foreach (var e in root.Elements())
			{
				try
				{
					var p = type.GetProperty(e.Name.LocalName, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
					var value = TypeDescriptor.GetConverter(p.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, e.Value);
					p.SetValue(p.GetSetMethod().IsStatic ? null : o, value);
				}
				catch (Exception) when (IgnoreCreationErrors)
				{
				}
			}
			return o;
		}

		public void Dispose() { }
	}
}
