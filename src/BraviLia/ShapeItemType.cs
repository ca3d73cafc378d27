/*
 * Wraps the SignShapesIT item type of library SignITL, which holds a single LabelId text; Attach
 * first attaches the item through BaseItemType and then stores the id, so the shape records which
 * label it belongs to.
 */
using Bentley.DgnPlatformNET.Elements;
using Common;
using Bentley.Interop.MicroStationDGN;

namespace BraviLia
{
    public class ShapeItemType : BaseItemType
    {
        #region Public Override Properties
        public override string LibraryName { get; set; } = "SignITL";
        public override string TypeName { get; set; } = "SignShapesIT";
        #endregion

        #region Public Properties
        public string LabelId
        {
            get
            {
                return GetPropertyValue(nameof(LabelId));
            }
            set
            {
                SetPropertyValue(nameof(LabelId), value);
            }
        }

        #endregion

        #region Constructors

        public ShapeItemType(Bentley.DgnPlatformNET.Elements.Element element) : base(element) { }
        public ShapeItemType(Bentley.Interop.MicroStationDGN.Element element) : base(element) { }

        #endregion

        #region Public Methods

        public void Attach(string labelId)
        {
            // The base attach runs before the id is written, in the same order as in the panel and
            // post types.
            Attach();
            LabelId = labelId;
        }

        #endregion

        public override void SetPropertiesIsReadOnly(bool isReadOnly)
        {

        }

        public override void HideProperties()
        {
            
        }
    }
}
