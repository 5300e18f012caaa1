using System;

namespace CTS.Framework
{
	public enum PropertySetScope { Shared }

	public enum PropertySetStorageType { Database }

	/// <summary>marks a class whose static properties are a property set, stored as one XML document named by the class's full type name</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class PropertySetAttribute : Attribute
	{
		public PropertySetScope Scope { get; set; }
		public PropertySetStorageType StorageType { get; set; }
	}
}
