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
  public class StoreInfoRequest
  {

    private short storeNumberField;

    /// <remarks/>
    public short StoreNumber
    {
      get
      {
        return this.storeNumberField;
      }
      set
      {
        this.storeNumberField = value;
      }
    }
  }
}
