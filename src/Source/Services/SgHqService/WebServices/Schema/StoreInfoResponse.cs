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
  public class StoreInfoResponse
  {

    private Hq.WebServices.Schema.StoreInfo storeInfoField;

    private Hq.WebServices.Schema.ResponseStatus statusField;

    /// <remarks/>
    public Hq.WebServices.Schema.StoreInfo StoreInfo
    {
      get
      {
        return this.storeInfoField;
      }
      set
      {
        this.storeInfoField = value;
      }
    }

    /// <remarks/>
    public Hq.WebServices.Schema.ResponseStatus Status
    {
      get
      {
        return this.statusField;
      }
      set
      {
        this.statusField = value;
      }
    }
  }
}
