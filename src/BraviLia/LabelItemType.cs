/*
 * Wraps the label item-type data on a DGN element, exposing its Id, Type and HasShape values as
 * strings stored through BaseItemType. Type holds one of the POST, PANEL or POSTCOUNT constants,
 * and the three IsPostLabel, IsPanelLabel and IsPostCountLabel properties test it by exact
 * comparison. Id holds an element id as text and IdAsElementId parses it back. Attach creates a
 * label and fills the three values, and Query gathers the valid labels in the active model.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using ECSchemaIOHelpers;
using Bentley.ExpressionParserNET;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.XML;
using Bentley.ECObjects.Formatting;
using Bentley.Interop.MicroStationDGN;
using Bentley.Windowing;
using System.Windows.Forms;
using System.Windows.Interop;
using Bentley.GeometryNET;
using Point3d = Bentley.Interop.MicroStationDGN.Point3d;
using Bentley.DgnPlatformNET.AccuDraw;
using Bentley.GeometryNET.Operation;

namespace BraviLia
{
    public class LabelItemType : BaseItemType
    {
        public string Id
        {
            get { return GetPropertyValue("Id"); }
            set { SetPropertyValue("Id", value); }
        }

        /// <summary>
        /// Empty or missing Id gives a default ElementId instead of throwing; any other text must
        /// parse as a 64-bit element id, so non-numeric text throws here.
        /// </summary>
        public ElementId IdAsElementId
        {
            get
            {
                string valueAsString = GetPropertyValue("Id");
                if (string.IsNullOrEmpty(valueAsString))
                    return new ElementId();
                else
                    return (ElementId)long.Parse(valueAsString);
            }
        }

        public string Type
        {
            get
            {
                return GetPropertyValue("Type");
            }
            set
            {
                SetPropertyValue("Type", value);
            }
        }

        /// <summary>
        /// Fixed to Rectangle rather than read from the element, and it has no setter;
        /// CellBorderStyle returns the same value.
        /// </summary>
        public BorderStyle BorderStyle
        {
            // This will not vary for a Label.  
            get { return BorderStyle.Rectangle; }
        }

        public BorderStyle CellBorderStyle
        {
            get { return BorderStyle.Rectangle; }
        }




        public string HasShape
        {
            get
            {
                return GetPropertyValue("HasShape");
            }
            set
            {
                SetPropertyValue("HasShape", value);
            }
        }


        public bool IsPostLabel
        {
            // Exact, case-sensitive string comparison, so a stored "post" or "Post " matches none
            // of the three label kinds.
            get { return Type == TypePost; }
        }

        public bool IsPanelLabel
        {
            get { return Type == TypePanel; }
        }

        public bool IsPostCountLabel
        {
            get { return Type == TypePostCount; }
        }


        
        public const string TypePost = "POST";
        public const string TypePanel = "PANEL";
        public const string TypePostCount = "POSTCOUNT";

        /// <summary>
        /// Simply calls the base constructor.
        /// </summary>
        public LabelItemType()
            : base()
        {
            
        }

        public LabelItemType(Bentley.DgnPlatformNET.Elements.Element element)
            : base(element)
        {

        }

        public LabelItemType(Bentley.Interop.MicroStationDGN.Element element)
            : base(element)
        {
            
        }

        /// <summary>
        /// The library and type names this wrapper supplies to BaseItemType; SignITL is the same
        /// library name the connector and post copy code use.
        /// </summary>
        public override string LibraryName { get; set; } = "SignITL";
        public override string TypeName { get; set; } = "SignLabelIT";

        /// <summary>
        /// Attach (create) a Label object in the active model.
        /// </summary>
        public void Attach(string panelElementId, string hasShape, string type)
        {
            // The base Attach runs before the setters so the label exists before Id, Type and
            // HasShape are written.
            Attach();
            Id = panelElementId;
            Type = type;
            HasShape = hasShape;
        }

        /// <summary>
        /// Finds all Label objects in the current active model.
        /// </summary>
        public static List<LabelItemType> Query()
        {
            List<LabelItemType> list = new List<LabelItemType>();
            // Every element in the active model is wrapped and tested, so the cost grows with
            // model size; only wrappers whose IsValid is true are kept.
            ModelElementsCollection elementCollection = Session.Instance.GetActiveDgnModel().GetElements();
            foreach (Bentley.DgnPlatformNET.Elements.Element element in elementCollection)
            {
                LabelItemType label = new LabelItemType(element);
                if (label.IsValid)
                {
                    list.Add(label);
                }
            }
            return list;
        }

        /// <summary>
        /// Empty overrides, so for labels these base hooks do nothing.
        /// </summary>
        public override void SetPropertiesIsReadOnly(bool isReadOnly)
        {
        }

        public override void HideProperties()
        {
        }
    }
}
