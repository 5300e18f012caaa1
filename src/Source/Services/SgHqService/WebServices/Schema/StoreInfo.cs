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
  public class StoreInfo
  {

    private short storeNumberField;

    private string shortNameField;

    private string longNameField;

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

    /// <remarks/>
    public string ShortName
    {
      get
      {
        return this.shortNameField;
      }
      set
      {
        this.shortNameField = value;
      }
    }

    /// <remarks/>
    public string LongName
    {
      get
      {
        return this.longNameField;
      }
      set
      {
        this.longNameField = value;
      }
    }
  }
}
