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
  public class GetListOfStoresResponse
  {

    private Hq.WebServices.Schema.StoreInfo[] storesField;

    private Hq.WebServices.Schema.ResponseStatus statusField;

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("Stores")]
    public Hq.WebServices.Schema.StoreInfo[] Stores
    {
      get
      {
        return this.storesField;
      }
      set
      {
        this.storesField = value;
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
