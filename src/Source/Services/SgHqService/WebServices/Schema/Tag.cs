using CTS.Common;

namespace CydeRex.Hq.WebServices.Schema
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/Contract.xsd")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace = "http://tempuri.org/Contract.xsd", IsNullable = false)]
	public class Tag
	{

		private int tagIdField;

		private string tagNameField;

		private string tagGroupField;

		/// <remarks/>
		public int TagId
		{
			get
			{
				return this.tagIdField;
			}
			set
			{
				this.tagIdField = value;
			}
		}

		/// <remarks/>
		public string TagName
		{
			get
			{
				return this.tagNameField;
			}
			set
			{
				this.tagNameField = value;
			}
		}

		/// <remarks/>
		public string TagGroup
		{
			get
			{
				return this.tagGroupField;
			}
			set
			{
				this.tagGroupField = value;
			}
		}
	}
}
