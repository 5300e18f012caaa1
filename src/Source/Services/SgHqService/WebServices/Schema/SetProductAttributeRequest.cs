using CTS.Common;
using System.Xml.Serialization;

namespace CydeRex.Hq.WebServices.Schema
{
  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/Contract.xsd")]
  [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://tempuri.org/Contract.xsd", IsNullable = false)]
  public class SetProductAttributeRequest
  {

    private string upcField;

    private Hq.WebServices.Schema.ProductAttribute attributesField;

    /// <remarks/>
    public string upc
    {
      get
      {
        return this.upcField;
      }
      set
      {
        this.upcField = value;
      }
    }

    /// <remarks/>
    public Hq.WebServices.Schema.ProductAttribute Attributes
    {
      get
      {
        return this.attributesField;
      }
      set
      {
        this.attributesField = value;
      }
    }
  }
}
