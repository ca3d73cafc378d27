/*
 * Wraps the panel item type of library SignITL, attached to sign panel cells, as typed properties
 * read and written by name through BaseItemType. Constructors keep the cell's COM element when the
 * element is a cell; Attach uses it to read a location string from the cell's user attribute data
 * and to find, by that location and the cell name, the matching panel in the current sign
 * assembly, whose data then fills the properties. HasLabel checks whether any queried label item
 * points at this element's id.
 */
using Bentley.Interop.MicroStationDGN;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Common;

namespace BraviLia
{
    public class PanelItemType : BaseItemType
    {
        #region Public Static Properties
        /// <summary>
        /// Shared with TypeName so other code can name this type without an instance; being
        /// readonly, every instance uses the same type name.
        /// </summary>
        public static readonly string StaticTypeName = "SignPanelIT";
        #endregion

        #region Public Override Properties
        public override string LibraryName { get; set; } = "SignITL";
        public override string TypeName { get; set; } = StaticTypeName;
        #endregion

        #region Public Properties

        public bool HasLabel()
        {
            // Linear scan over all labels, returning at the first whose Id equals this element's
            // id as text; with no labels the result is false.
            foreach (LabelItemType it in LabelItemType.Query())
            {
                if (it.Id == ElementId.ToString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stays null when the element is not a cell or, for platform elements, when the id lookup
        /// finds nothing.
        /// </summary>
        private Bentley.Interop.MicroStationDGN.CellElement CellElement { get; set; }

        public string AssemblyName
        {
            get
            {
                return GetPropertyValue(nameof(AssemblyName));
            }
            set
            {
                SetPropertyValue(nameof(AssemblyName), value);
            }
        }
        public string PayItemNumber
        {
            get
            {
                return GetPropertyValue(nameof(PayItemNumber));
            }
            set
            {
                SetPropertyValue(nameof(PayItemNumber), value);
            }
        }
        public string PayItemDescription
        {
            get
            {
                return GetPropertyValue(nameof(PayItemDescription));
            }
            set
            {
                SetPropertyValue(nameof(PayItemDescription), value);
            }
        }
        public string UnitOfMeasure
        {
            get
            {
                return GetPropertyValue(nameof(UnitOfMeasure));
            }
            set
            {
                SetPropertyValue(nameof(UnitOfMeasure), value);
            }
        }
        /// <summary>
        /// nameof passes the name exactly as written, with its lower-case first letter, as the item
        /// property name.
        /// </summary>
        public string panelApplication
        {
            get
            {
                return GetPropertyValue(nameof(panelApplication));
            }
            set
            {
                SetPropertyValue(nameof(panelApplication), value);
            }
        }
        public string PanelClass
        {
            get
            {
                return GetPropertyValue(nameof(PanelClass));
            }
            set
            {
                SetPropertyValue(nameof(PanelClass), value);
            }
        }
        public string PanelName
        {
            get
            {
                return GetPropertyValue(nameof(PanelName));
            }
            set
            {
                SetPropertyValue(nameof(PanelName), value);
            }
        }
        public string PanelDescription
        {
            get
            {
                return GetPropertyValue(nameof(PanelDescription));
            }
            set
            {
                SetPropertyValue(nameof(PanelDescription), value);
            }
        }
        public string PanelSize
        {
            get
            {
                return GetPropertyValue(nameof(PanelSize));
            }
            set
            {
                SetPropertyValue(nameof(PanelSize), value);
            }
        }
        /// <summary>
        /// Reads and writes the item property named Station, not PanelStation.
        /// </summary>
        public string PanelStation
        {
            get
            {
                return GetPropertyValue("Station");
            }
            set
            {
                SetPropertyValue("Station", value);
            }
        }
        public string State
        {
            get
            {
                return GetPropertyValue(nameof(State));
            }
            set
            {
                SetPropertyValue(nameof(State), value);
            }
        }
        public string Front
        {
            get
            {
                return GetPropertyValue(nameof(Front));
            }
            set
            {
                SetPropertyValue(nameof(Front), value);
            }
        }
        public string Row
        {
            get
            {
                return GetPropertyValue(nameof(Row));
            }
            set
            {
                SetPropertyValue(nameof(Row), value);
            }
        }
        public string Column
        {
            get
            {
                return GetPropertyValue(nameof(Column));
            }
            set
            {
                SetPropertyValue(nameof(Column), value);
            }
        }
        public string PanelArea
        {
            get
            {
                return GetPropertyValue(nameof(PanelArea));
            }
            set
            {
                SetPropertyValue(nameof(PanelArea), value);
            }
        }
        public string Location
        {
            get
            {
                return GetPropertyValue(nameof(Location));
            }
            set
            {
                SetPropertyValue(nameof(Location), value);
            }
        }
        public string DesignNotes
        {
            get
            {
                return GetPropertyValue(nameof(DesignNotes));
            }
            set
            {
                SetPropertyValue(nameof(DesignNotes), value);
            }
        }
        public string ConstructionRemarks
        {
            get
            {
                return GetPropertyValue(nameof(ConstructionRemarks));
            }
            set
            {
                SetPropertyValue(nameof(ConstructionRemarks), value);
            }
        }
        /// <summary>
        /// Stored through the double accessors rather than as text, unlike the string properties
        /// above.
        /// </summary>
        public double PanelRotation
        {
            get
            {
                return GetDoublePropertyValue("PanelRotation");
            }
            set
            {
                SetDoublePropertyValue("PanelRotation", value);
            }
        }
        #endregion

        #region Constructors

        public PanelItemType() : base() { }
        public PanelItemType(Bentley.DgnPlatformNET.Elements.Element element) : base(element)
        {
            // The platform element is mapped to its COM counterpart by element id so the cell's
            // name and attribute data can be read.
            var dgnElement = ElementUtility.GetElementByID64((long)element.ElementId);
            if (dgnElement == null) { return; }
            if (!dgnElement.IsCellElement()) { return; }
            CellElement = dgnElement.AsCellElement();
        }

        public PanelItemType(Bentley.Interop.MicroStationDGN.Element element) : base(element)
        {
            if (!element.IsCellElement()) { return; }
            CellElement = element.AsCellElement();
        }

        #endregion

        private string GetCellLocation()
        {
            var data = "";
            // Only the first entry of the attribute block under TalsaNex.AttributeId is read; with
            // no block the location stays the empty string.
            var block = CellElement.GetUserAttributeData(TalsaNex.AttributeId);
            if (block != null)
            {
                block[0].CopyString(ref data, false);
            }
            return data;
        }

        private SignPanel GetSignPanel()
        {
            var location = GetCellLocation();
            var assembly = TalsaNex.CurAssembly;


            // The first panel whose location and block name both match, ignoring case, is
            // returned; e.g. location "left" and cell "P1" match a panel with "LEFT" and "p1". No
            // match gives null.
            foreach (var sp in assembly.Panels)
            {
                var locationMatches = string.Equals(sp.Location, location, System.StringComparison.OrdinalIgnoreCase);
                var blockNameMatches = string.Equals(sp.BlockName, CellElement.Name, System.StringComparison.OrdinalIgnoreCase);
                if (locationMatches && blockNameMatches)
                {
                    return sp;
                }
            }
            return null;
        }

        #region Public Methods

        /// <summary>
        /// Attach panel item type to a cell
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <param name="station"></param>
        public void Attach(string assemblyName, string station)
        {
            // The item is attached before any property is set; if no panel matches, it stays
            // attached with none of the values below filled in.
            Attach();
            var sa = TalsaNex.CurAssembly;
            var post = sa.Post;
            var sn = GetSignPanel();
            if (sn == null) { return; }
            PayItemNumber = sn.PayName;
            PayItemDescription = sn.PayItem;
            AssemblyName = assemblyName;
            // Panel-only assemblies overwrite the panel's pay item with the post's, so the two
            // assignments above only last for other assemblies.
            if (sa.IsPanelOnly)
            {
                PayItemNumber = post.PayName;
                PayItemDescription = post.PayItem;
            }
            UnitOfMeasure = "EA";
            panelApplication = sn.Application;
            PanelClass = sn.PanelClass;
            PanelName = sn.PanelName;
            PanelDescription = sn.PanelDescription;
            PanelSize = sn.PanelSize;
            State = sn.State;
            Front = sn.Front.ToString();
            Row = sn.Row.ToString();
            Column = sn.Column.ToString();
            // Area is written with two decimals in the current culture's format, e.g. 3.456
            // becomes "3.46".
            PanelArea = sn.Area.ToString("F2");
            Location = sn.Location;
            // Notes and remarks are reset to empty on each attach.
            DesignNotes = string.Empty;
            ConstructionRemarks = string.Empty;
            PanelRotation = sn.PanelRotation;
            PanelStation = station;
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
