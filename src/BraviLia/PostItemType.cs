/*
 * Wraps the post item type of library SignITL, attached to sign post cells, as typed properties
 * read and written by name through BaseItemType, plus a PayItems array whose entries each hold a
 * number and a description. Attach fills the properties from the current sign assembly's post,
 * looks up the unit of measure for the pay item number and appends the post's pay items. The
 * static Query methods scan the active model and wrap each element, keeping only valid wrappers;
 * HasLabel and AssemblyDisplayName derive values from labels and stored properties.
 */
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Common;
using SignsCommon;

namespace BraviLia
{
    public class PostItemType : BaseItemType
    {
        #region Public Static Properties
        /// <summary>
        /// Settable and static; TypeName copies it when each instance is created, so a change only
        /// affects instances created afterwards.
        /// </summary>
        public static string StaticTypeName { get; set; } = "SignPostIT";
        #endregion

        #region Public Override Properties
        public override string LibraryName { get; set; } = "SignITL";
        public override string TypeName { get; set; } = StaticTypeName;
        #endregion

        #region Public Properties
        private Bentley.Interop.MicroStationDGN.CellElement CellElement { get; set; }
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
        public int PayItemCount
        {
            get
            {
                // Number of entries in the PayItems array; GetPayItems and GetPayItemNumbers loop
                // from 0 up to this count.
                return GetArrayCount("PayItems");
            }
        }
        public string GetPayItemNumber(int index)
        {
            // Reads the PayItemNumber member of the entry at the index; valid indexes run from 0
            // to PayItemCount - 1.
            return GetArrayPropertyValue("PayItems", index, nameof(PayItemNumber));
        }
        public string GetPayItemDescription(int index)
        {
            return GetArrayPropertyValue("PayItems", index, nameof(PayItemDescription));
        }
        public List<PayItemEntry> GetPayItems()
        {
            // Builds a fresh list by index on each call, so edits to it are not written back;
            // AppendPayItem and RemovePayItem change the stored array.
            var results = new List<PayItemEntry>();
            var count = PayItemCount;
            for (var i = 0; i < count; i++)
            {
                results.Add(new PayItemEntry
                {
                    PayItemNumber = GetPayItemNumber(i),
                    PayItemDescription = GetPayItemDescription(i)
                });
            }
            return results;
        }
        public void AppendPayItem(PayItemEntry payItemEntry)
        {
            AppendPayItem(payItemEntry.PayItemNumber, payItemEntry.PayItemDescription);
        }
        public void AppendPayItem(string payItemNumber, string payItemDescription)
        {
            // AppendArray returns the index of the new entry, which both members are then written
            // to; e.g. with two entries the new one gets index 2.
            var index = AppendArray("PayItems");
            SetArrayPropertyValue("PayItems", index, nameof(PayItemNumber), payItemNumber);
            SetArrayPropertyValue("PayItems", index, nameof(PayItemDescription), payItemDescription);
        }
        public void RemovePayItem(int index)
        {
            RemoveArrayItem("PayItems", index);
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
        public string Installation
        {
            get
            {
                return GetPropertyValue(nameof(Installation));
            }
            set
            {
                SetPropertyValue(nameof(Installation), value);
            }
        }
        public string Mounting
        {
            get
            {
                return GetPropertyValue(nameof(Mounting));
            }
            set
            {
                SetPropertyValue(nameof(Mounting), value);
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
        public string SignType
        {
            get
            {
                return GetPropertyValue(nameof(SignType));
            }
            set
            {
                SetPropertyValue(nameof(SignType), value);
            }
        }
        public string Option
        {
            get
            {
                return GetPropertyValue(nameof(Option));
            }
            set
            {
                SetPropertyValue(nameof(Option), value);
            }
        }
        public string BlockName
        {
            get
            {
                return GetPropertyValue(nameof(BlockName));
            }
            set
            {
                SetPropertyValue(nameof(BlockName), value);
            }
        }
        public string Station
        {
            get
            {
                return GetPropertyValue(nameof(Station));
            }
            set
            {
                SetPropertyValue(nameof(Station), value);
            }
        }
        public string Alignment
        {
            get
            {
                return GetPropertyValue(nameof(Alignment));
            }
            set
            {
                SetPropertyValue(nameof(Alignment), value);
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
        public string AssemblyDisplayName
        {
            get
            {
                // Example: name "A1", alignment "Main" and station "10+00" give "A1 (Main :
                // 10+00)"; with a blank station "A1 (Main)"; with a blank alignment just "A1",
                // even when a station is set.
                if ((!string.IsNullOrWhiteSpace(Alignment)) && (!string.IsNullOrWhiteSpace(Station)))
                {
                    return string.Format("{0} ({1} : {2})", AssemblyName, Alignment, Station);
                }
                if (!string.IsNullOrWhiteSpace(Alignment))
                {
                    return string.Format("{0} ({1})", AssemblyName, Alignment);
                }
                return AssemblyName;
            }
        }
        #endregion

        #region Constructors

        public PostItemType() : base() { }
        public PostItemType(Bentley.DgnPlatformNET.Elements.Element element) : base(element)
        {
            // Looks up the COM element by id so a cell's data is available; non-cells leave
            // CellElement null.
            var dgnElement = ElementUtility.GetElementByID64((long)element.ElementId);
            if (dgnElement == null) { return; }
            if (!dgnElement.IsCellElement()) { return; }
            CellElement = dgnElement.AsCellElement();
        }

        public PostItemType(Bentley.Interop.MicroStationDGN.Element element) : base(element)
        {
            if (!element.IsCellElement()) { return; }
            CellElement = element.AsCellElement();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Attach post item type to a cell
        /// </summary>
        /// <param name="stationLabel"></param>
        /// <param name="assemblyName"></param>
        /// <param name="alignmentName"></param>
        public void Attach(string stationLabel, string assemblyName, string alignmentName)
        {
            // The item is attached before any value is written.
            Attach();
            var sp = TalsaNex.CurAssembly.Post;
            Alignment = alignmentName;
            PayItemNumber = sp.PayName;
            PayItemDescription = sp.PayItem;
            // Relies on PayItemNumber being set on the line above, since the unit is looked up
            // from that number.
            UnitOfMeasure = PayItemDBUtility.GetUnitOfMeasureFromAECMerge(PayItemNumber);
            AssemblyName = assemblyName;
            Installation = sp.Installation;
            Mounting = sp.Mounting;
            State = sp.State;
            SignType = sp.SignType;
            Option = sp.Option;
            BlockName = sp.BlockName;
            Station = stationLabel;
            DesignNotes = string.Empty;
            ConstructionRemarks = string.Empty;
            // Entries are appended after whatever the array already holds, one per pay item of the
            // post.
            foreach (var payItem in sp.PayItems)
            {
                AppendPayItem(payItem);
            }
        }

        #endregion

        #region Get Methods

        public static PostItemType Query(ElementId elementId)
        {
            // Only the active model is searched; elements of attachments are not visited.
            var dgnModel = Session.Instance.GetActiveDgnModel();
            var dgnElements = dgnModel.GetElements();
            foreach (var element in dgnElements)
            {
                var postItemType = new PostItemType(element);
                // Elements are wrapped one by one until the first valid item with a matching id;
                // null when none matches.
                if (postItemType.IsValid && (postItemType.ElementId == elementId))
                {
                    return postItemType;
                }
            }
            return null;
        }

        public static List<PostItemType> Query()
        {
            var results = new List<PostItemType>();
            var dgnModel = Session.Instance.GetActiveDgnModel();
            var dgnElements = dgnModel.GetElements();
            foreach (var element in dgnElements)
            {
                var postItemType = new PostItemType(element);
                if (postItemType.IsValid)
                {
                    results.Add(postItemType);
                }
            }
            return results;
        }

        /// <summary>
        /// Loop through active model to check to see if a post has a label attached to it
        /// </summary>
        /// <returns></returns>
        public bool HasLabel()
        {
            // Same scan as the panel type: true at the first label whose Id equals this element's
            // id as text.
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
        /// Gets the list of pay item numbers
        /// </summary>
        /// <returns></returns>
        public List<string> GetPayItemNumbers()
        {
            var results = new List<string>();
            var count = PayItemCount;
            for (var i = 0; i < count; i++)
            {
                results.Add(GetPayItemNumber(i));
            }
            return results;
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
