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
  public class GetTagListResponse
  {

    private Hq.WebServices.Schema.Tag[] tagsField;

    private Hq.WebServices.Schema.ResponseStatus statusField;

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("Tags")]
    public Hq.WebServices.Schema.Tag[] Tags
    {
      get
      {
        return this.tagsField;
      }
      set
      {
        this.tagsField = value;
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
