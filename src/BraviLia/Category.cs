/*
 * A serializable node of a category tree: three string attributes, plus nested categories and pay
 * items read from repeated child elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Common;


namespace Common
{
    public class Category
    {
        public override string ToString()
        {
            return Title;
        }

        [XmlAttribute]
        public string Title
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Icon
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Each repeated Category child element becomes one entry, with no wrapping element, so
        /// categories can nest to any depth.
        /// </summary>
        [XmlElement("Category")]
        public List<Category> Categories
        { get; set; }

        [XmlElement("PayItem")]
        public List<PayItem> PayItems
        { get; set; }
    }
}
