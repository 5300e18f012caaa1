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
  public class MaintenanceBatchUploadRequest
  {

    private string sessionKeyField;

    private string profileNameField;

    private string actionField;

    private byte[] dataField;

    /// <remarks/>
    public string SessionKey
    {
      get
      {
        return this.sessionKeyField;
      }
      set
      {
        this.sessionKeyField = value;
      }
    }

    /// <remarks/>
    public string ProfileName
    {
      get
      {
        return this.profileNameField;
      }
      set
      {
        this.profileNameField = value;
      }
    }

    /// <remarks/>
    public string Action
    {
      get
      {
        return this.actionField;
      }
      set
      {
        this.actionField = value;
      }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(DataType = "base64Binary")]
    public byte[] Data
    {
      get
      {
        return this.dataField;
      }
      set
      {
        this.dataField = value;
      }
    }
  }
}
