using System.Xml.Serialization;

namespace Common
{
    /// <summary>
    /// A pay item of the pay item database: &lt;PayItem&gt;&lt;attributes Id="" Description="" Block="" Layer=""/&gt;&lt;/PayItem&gt;.
    /// </summary>
    public class PayItem
    {
        [XmlElement("attributes")]
        public PayItemAttributes attributes { get; set; }
    }

    public class PayItemAttributes
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public string Block { get; set; }
        [XmlAttribute] public string Layer { get; set; }
    }
}
