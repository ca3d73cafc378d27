/*
 * Defines the XmlSerializer mapping for the AEC merge file. A PayItemReference root holds PayItem
 * elements, each with an ID and type, a unit of measure, compute methods and optional Name/Value
 * adhoc pairs. String properties without attributes map to child elements of the same name.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Common.AECObjects
{    
    public class Adhoc
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
    }

    public class Adhocs
    {
        [XmlElement("Adhoc")]
        public List<Adhoc> adhoc { get; set; }                            
    }
    [System.Serializable]
    [XmlRoot("PayItemReference")]
    public class AECMergeDatabase
    {        
        [XmlElement("PayItem")] 
        public List<PayItem> payItems { get; set; }
    }

    public class PayItem
    {
        [XmlElement("PayItemID")]
        public PayItemID payItemID { get; set; }
        public string GroupId { get; set; }
        public string SpecBookVersion { get; set; }
        public string PayItemDescription { get; set; }
        [XmlElement("UnitOfMeasure")]
        public UnitOfMeasure unitOfMeasure { get; set; }
        public string ComputeMethod { get; set; }
        public string ComputeMethod3D { get; set; }
        public string ComputeMethodDescription { get; set; }        
        /// <summary>
        /// Serialized as an Adhocs element that wraps Adhoc items; when the Adhocs element is
        /// absent, the array stays null.
        /// </summary>
        [XmlArray("Adhocs")]
        [XmlArrayItem("Adhoc")]
        public Adhoc[] adhoc { get; set; }


    }

    public class PayItemID
    {
        public string ID { get; set; }
        public string Type { get; set; }
    }

    public class UnitOfMeasure
    {
        /// <summary>
        /// Read from the units attribute; GetUnitOfMeasureFromAECMerge returns this value as is.
        /// </summary>
        [XmlAttribute]
        public string units { get; set; }
    }

}
