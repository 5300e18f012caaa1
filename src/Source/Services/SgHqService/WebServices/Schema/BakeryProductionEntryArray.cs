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
  public class BakeryProductionEntry
  {

    private string tagGroupField;

    private int storeKeyField;

    private int dateKeyField;

    private string upcField;

    private decimal quantityField;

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

    /// <remarks/>
    public int StoreKey
    {
      get
      {
        return this.storeKeyField;
      }
      set
      {
        this.storeKeyField = value;
      }
    }

    /// <remarks/>
    public int DateKey
    {
      get
      {
        return this.dateKeyField;
      }
      set
      {
        this.dateKeyField = value;
      }
    }

    /// <remarks/>
    public string Upc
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
    public decimal Quantity
    {
      get
      {
        return this.quantityField;
      }
      set
      {
        this.quantityField = value;
      }
    }
  }
}
