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
  public class MaintenanceBatchUploadResponse
  {

    private string newRequestIdField;

    private Hq.WebServices.Schema.ResponseStatus statusField;

    /// <remarks/>
    public string NewRequestId
    {
      get
      {
        return this.newRequestIdField;
      }
      set
      {
        this.newRequestIdField = value;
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
