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
  public class CreateSessionProductListByTagRequest
  {

    private int tagIdField;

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
  }
}
