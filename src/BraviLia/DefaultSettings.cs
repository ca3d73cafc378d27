/*
 * Describes the settings XML for XmlSerializer: the root element is Settings, and each property
 * maps to the child element named in its XmlElement attribute. Changing a name inside an attribute
 * means files written with the old name no longer fill that property. An element missing from the
 * file leaves its property at the default: false, 0, or null for strings.
 */
namespace BraviLia
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [XmlRoot("Settings")]
    public class DefaultSettings
    {
        /// <summary>
        /// A new object, or one read from a file with no postCells elements, therefore has an empty
        /// list instead of null.
        /// </summary>
        public DefaultSettings()
        {
            this.postCells = new List<PostCell>();   // Empty
        }

        /// <summary>
        /// XmlSerializer reads numbers in invariant format, so a value such as 12.5 must be written
        /// with a dot.
        /// </summary>
        [XmlElement("userAngle")]
        public double userAngle { get; set; }

        [XmlElement("userRotation")]
        public string userRotation { get; set; }

        /// <summary>
        /// Boolean elements take true or false (1 and 0 are also accepted); an empty element cannot
        /// be read as a bool.
        /// </summary>
        [XmlElement("userAddLabelShapes")]
        public bool userAddLabelShapes { get; set; }

        [XmlElement("userGroupPanels")]
        public bool userGroupPanels { get; set; }

        [XmlElement("userJustification")]
        public string userJustification { get; set; }

        [XmlElement("userPlaceType")]
        public string userPlaceType { get; set; }

        [XmlElement("userLabelPanelName")]
        public bool userLabelPanelName { get; set; }

        [XmlElement("userLabelDrag")]
        public string userLabelDrag { get; set; }

        [XmlElement("userLabelPanelSize")]
        public bool userLabelPanelSize { get; set; }

        [XmlElement("userLabelPanelLayer")]
        public string userLabelPanelLayer { get; set; }

        [XmlElement("userLabelPanelSpacing")]
        public double userLabelPanelSpacing { get; set; }

        [XmlElement("userLabelPanelPayItem")]
        public bool userLabelPanelPayItem { get; set; }

        [XmlElement("userLabelPanelState")]
        public bool userLabelPanelState { get; set; }

        [XmlElement("userLabelPanelBlockLib")]
        public string userLabelPanelBlockLib { get; set; }

        [XmlElement("userLabelPostPayItem")]
        public bool userLabelPostPayItem { get; set; }

        [XmlElement("userLabelPostStation")]
        public bool userLabelPostStation { get; set; }

        [XmlElement("userLabelPostState")]
        public bool userLabelPostState { get; set; }

        [XmlElement("userLabelPostLayer")]
        public string userLabelPostLayer { get; set; }

        [XmlElement("userLabelPostSpacing")]
        public double userLabelPostSpacing { get; set; }

        [XmlElement("userLabelWarning")]
        public bool userLabelWarning { get; set; }

        [XmlElement("userLabelPostBlockLib")]
        public string userLabelPostBlockLib { get; set; }

        [XmlElement("userLabelTextStyle")]
        public string userLabelTextStyle { get; set; }

        [XmlElement("userHighlight")]
        public bool userHighlight { get; set; }

        [XmlElement("userTwist")]
        public bool userTwist { get; set; }

        [XmlElement("userZoomUsed")]
        public bool userZoomUsed { get; set; }

        [XmlElement("userZoom")]
        public double userZoom { get; set; }

        [XmlElement("userDecimalPlaces")]
        public string userDecimalPlaces { get; set; }

        [XmlElement("userCustomGuide")]
        public string userCustomGuide { get; set; }

        [XmlElement("userSorting")]
        public string userSorting { get; set; }

        [XmlElement("userConnectorLayerUsed")]
        public bool userConnectorLayerUsed { get; set; }

        [XmlElement("userConnectorLayer")]
        public string userConnectorLayer { get; set; }

        [XmlElement("userAssemblyNamePrefix")]
        public string userAssemblyNamePrefix { get; set; }

        /// <summary>
        /// This element name has no user prefix; the file must use exactly updateCellPaths.
        /// </summary>
        [XmlElement("updateCellPaths")]
        public bool updateCellPaths { get; set; }

        [XmlElement("userBrowse")]
        public string userBrowse { get; set; }

        [XmlElement("userPanelBlockFolder")]
        public string userPanelBlockFolder { get; set; }

        [XmlElement("userPostBlockLib")]
        public string userPostBlockLib { get; set; }

        [XmlElement("userConnectOnPlace")]
        public bool userConnectOnPlace { get; set; }

        [XmlElement("userUpdateAlignmentAngle")]
        public bool userUpdateAlignmentAngle { get; set; }

        [XmlElement("userAlignmentMove")]
        public bool userAlignmentMove { get; set; }

        [XmlElement("userAlignmentRemove")]
        public bool userAlignmentRemove { get; set; }

        [XmlElement("userAlignmentWarning")]
        public bool userAlignmentWarning { get; set; }

        /// <summary>
        /// XmlElement on a list writes no wrapper element: each entry becomes its own postCells
        /// element directly under Settings, and these repeat.
        /// </summary>
        [XmlElement("postCells")]
        public List<PostCell> postCells { get; set; }
    }

    /// <summary>
    /// One entry of postCells; XmlText makes the name the element's text, so
    /// &lt;postCells&gt;NAME&lt;/postCells&gt; gives a PostCell whose name is NAME.
    /// </summary>
    public class PostCell
    {
        [XmlText]
        public string name { get; set; }
    }
}
