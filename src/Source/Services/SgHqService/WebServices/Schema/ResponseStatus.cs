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
  public class ResponseStatus
  {

    private bool successfulField;

    private string messageField;

    private string errorMessageField;

    /// <remarks/>
    public bool Successful
    {
      get
      {
        return this.successfulField;
      }
      set
      {
        this.successfulField = value;
      }
    }

    /// <remarks/>
    public string Message
    {
      get
      {
        return this.messageField;
      }
      set
      {
        this.messageField = value;
      }
    }

    /// <remarks/>
    public string ErrorMessage
    {
      get
      {
        return this.errorMessageField;
      }
      set
      {
        this.errorMessageField = value;
      }
    }
  }
}
