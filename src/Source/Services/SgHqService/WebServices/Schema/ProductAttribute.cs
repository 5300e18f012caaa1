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
  public class ProductAttribute
  {

    private bool itemAttribute1Field;

    private bool itemAttribute2Field;

    private bool itemAttribute3Field;

    private bool itemAttribute4Field;

    private bool itemAttribute5Field;

    private bool itemAttribute6Field;

    private bool itemAttribute7Field;

    private bool itemAttribute8Field;

    private bool itemAttribute9Field;

    private bool itemAttribute10Field;

    /// <remarks/>
    public bool ItemAttribute1
    {
      get
      {
        return this.itemAttribute1Field;
      }
      set
      {
        this.itemAttribute1Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute2
    {
      get
      {
        return this.itemAttribute2Field;
      }
      set
      {
        this.itemAttribute2Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute3
    {
      get
      {
        return this.itemAttribute3Field;
      }
      set
      {
        this.itemAttribute3Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute4
    {
      get
      {
        return this.itemAttribute4Field;
      }
      set
      {
        this.itemAttribute4Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute5
    {
      get
      {
        return this.itemAttribute5Field;
      }
      set
      {
        this.itemAttribute5Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute6
    {
      get
      {
        return this.itemAttribute6Field;
      }
      set
      {
        this.itemAttribute6Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute7
    {
      get
      {
        return this.itemAttribute7Field;
      }
      set
      {
        this.itemAttribute7Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute8
    {
      get
      {
        return this.itemAttribute8Field;
      }
      set
      {
        this.itemAttribute8Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute9
    {
      get
      {
        return this.itemAttribute9Field;
      }
      set
      {
        this.itemAttribute9Field = value;
      }
    }

    /// <remarks/>
    public bool ItemAttribute10
    {
      get
      {
        return this.itemAttribute10Field;
      }
      set
      {
        this.itemAttribute10Field = value;
      }
    }
  }
}
