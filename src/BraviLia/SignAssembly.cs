// The in-memory sign assembly (panels on a post) with its XML save and open.
using Common;
using SignsCommon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace BraviLia
{
    /// <summary>
    /// Bindable model of one assembly. The kind (IsPostOnly, IsPanelOnly, IsPanelAndPost,
    /// Combined) follows Structure, the value the form's structure combobox writes.
    /// </summary>
    public class SignAssembly : INotifyPropertyChanged
    {
        /// <summary>
        /// These strings have to match the structure combobox values exactly; the comparisons are
        /// ordinal and case-sensitive.
        /// </summary>
        private const string StructurePanelAndPost = "Panel and Post";
        private const string StructurePanelOnly = "Panel Only";
        private const string StructureCombined = "Panel and Post Combined";
        private const string StructurePostOnly = "Post Only";
        private string name = String.Empty;
        private string displayName = String.Empty;
        /// <summary>
        /// An empty structure makes every kind flag false.
        /// </summary>
        private string structure = String.Empty;
        // A new assembly starts with the user's default justification; the combo and the drawn cell change it.
        private string justification = BraviLia.Properties.Settings.Default.userJustification;
        /// <summary>
        /// This is the construction time; XMLOpen replaces it only when the stored value parses.
        /// </summary>
        private DateTime createdTime = DateTime.Now;
        private SignPost post = new SignPost();
        /// <summary>
        /// The list is get-only and adding to it raises no PropertyChanged; Copy and XMLOpen fill
        /// it directly.
        /// </summary>
        public List<SignPanel> Panels { get; } = new List<SignPanel>();
        /// <summary>
        /// Each setter raises PropertyChanged even when the value is unchanged.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; NotifyPropertyChanged("Name"); }
        }
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; NotifyPropertyChanged("DisplayName"); }
        }
        public string Structure
        {
            get { return structure; }
            set { structure = value; NotifyPropertyChanged("Structure"); }
        }
        public string Justification
        {
            get { return justification; }
            set { justification = value; NotifyPropertyChanged("Justification"); }
        }
        public DateTime CreatedTime
        {
            get { return createdTime; }
            set { createdTime = value; NotifyPropertyChanged("CreatedTime"); }
        }
        public SignPost Post
        {
            get { return post; }
            set { post = value; NotifyPropertyChanged("Post"); }
        }
        public bool IsPostOnly => Structure == StructurePostOnly;
        public bool IsPanelOnly => Structure == StructurePanelOnly;
        public bool IsPanelAndPost => Structure == StructurePanelAndPost;
        /// <summary>The panel cell carries the post data itself; setting false turns a combined assembly into "Panel and Post".</summary>
        public bool Combined
        {
            get { return Structure == StructureCombined; }
            set
            {
                // The structure changes only when the value differs. Setting true on "Panel Only"
                // makes it combined, while setting false on "Panel Only" does nothing, because
                // Combined is already false.
                if (value != Combined)
                {
                    Structure = value ? StructureCombined : StructurePanelAndPost;
                }
            }
        }
        /// <summary>Square feet: the sum of the panel areas, front and back.</summary>
        public double Area => Panels.Sum(p => p.Area);
        /// <summary>Inches: the widest row of either face, the panel widths of the row added up.</summary>
        public double Width => Panels.GroupBy(p => new { p.Front, p.Row }).Select(g => (double)g.Sum(p => p.Width)).DefaultIfEmpty(0).Max();
        /// <summary>Panels and post are copied, so the copy shares no panel, post or pay item with this one.</summary>
        public SignAssembly Copy()
        {
            // The fields are set directly, so the copy raises no notifications, and the source's
            // justification replaces the default the initializer put in.
            SignAssembly copy = new SignAssembly
            {
                name = name,
                displayName = displayName,
                structure = structure,
                justification = justification,
                createdTime = createdTime,
                post = post == null ? new SignPost() : post.Copy(),
            };
            foreach (SignPanel panel in Panels)
            {
                copy.Panels.Add(panel.Copy());
            }
            return copy;
        }
        /// <summary>Writes the given assembly (not this one); null when there is none.</summary>
        public XDocument XMLSave(SignAssembly assembly)
        {
            if (assembly == null)
            {
                return null;
            }
            // Null strings become empty attributes. CreatedTime uses the round-trip "o" format,
            // which XMLOpen parses back with RoundtripKind.
            XElement root = new XElement("SignAssembly",
                new XAttribute("Name", assembly.Name ?? ""),
                new XAttribute("DisplayName", assembly.DisplayName ?? ""),
                new XAttribute("Structure", assembly.Structure ?? ""),
                new XAttribute("Justification", assembly.Justification ?? ""),
                new XAttribute("CreatedTime", assembly.CreatedTime.ToString("o", CultureInfo.InvariantCulture)));
            foreach (SignPanel p in assembly.Panels)
            {
                XElement panel = new XElement("Panel",
                    new XAttribute("Application", p.Application ?? ""),
                    new XAttribute("PanelClass", p.PanelClass ?? ""),
                    new XAttribute("PanelName", p.PanelName ?? ""),
                    new XAttribute("PanelDescription", p.PanelDescription ?? ""),
                    new XAttribute("PanelNameDesc", p.PanelNameDesc ?? ""),
                    new XAttribute("PanelSize", p.PanelSize ?? ""),
                    new XAttribute("State", p.State ?? ""),
                    new XAttribute("Location", p.Location),
                    new XAttribute("PanelRotation", p.PanelRotation.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("PayItem", p.PayItem ?? ""),
                    new XAttribute("PayName", p.PayName ?? ""),
                    new XAttribute("PanelOnlyPayItem", p.PanelOnlyPayItem ?? ""),
                    new XAttribute("Units", p.Units ?? ""),
                    new XAttribute("Station", p.Station ?? ""),
                    new XAttribute("BlockName", p.BlockName ?? ""),
                    new XAttribute("BlockLibrary", p.BlockLibrary ?? ""),
                    new XAttribute("AssemblyName", p.AssemblyName ?? ""));
                // Field elements are written in list order, and their position is what maps them
                // back to an index on opening. Used is false wherever FieldsUsed is shorter than
                // Fields.
                for (int i = 0; i < p.Fields.Count; i++)
                {
                    panel.Add(new XElement("Field", new XAttribute("Used", i < p.FieldsUsed.Count && p.FieldsUsed[i]), p.Fields[i] ?? ""));
                }
                root.Add(panel);
            }
            // A missing post is written as a blank one, so every saved file has a Post element.
            SignPost assemblyPost = assembly.Post ?? new SignPost();
            XElement postElement = new XElement("Post",
                new XAttribute("Installation", assemblyPost.Installation ?? ""),
                new XAttribute("Mounting", assemblyPost.Mounting ?? ""),
                new XAttribute("State", assemblyPost.State ?? ""),
                new XAttribute("SignType", assemblyPost.SignType ?? ""),
                new XAttribute("Option", assemblyPost.Option ?? ""),
                new XAttribute("BlockName", assemblyPost.BlockName ?? ""),
                new XAttribute("PayItem", assemblyPost.PayItem ?? ""),
                new XAttribute("PayName", assemblyPost.PayName ?? ""),
                new XAttribute("Units", assemblyPost.Units ?? ""),
                new XAttribute("AssemblyName", assemblyPost.AssemblyName ?? ""));
            foreach (PayItemEntry item in assemblyPost.PayItems)
            {
                postElement.Add(new XElement("PayItemEntry", new XElement("PayItemNumber", item.PayItemNumber ?? ""), new XElement("PayItemDescription", item.PayItemDescription ?? "")));
            }
            root.Add(postElement);
            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }
        /// <summary>
        /// Reads a file written by XMLSave; null (logged) when it cannot be read. With loadSettings
        /// false only the name and the panels are taken, and structure, justification and post keep
        /// the defaults of a new assembly ("Panel and Post", a blank post).
        /// </summary>
        public static SignAssembly XMLOpen(string path, bool loadSettings)
        {
            try
            {
                // A missing file or malformed XML throws here; the catch below logs it and returns
                // null.
                XElement root = XDocument.Load(path).Root;
                // Only the local name is compared, so a root in any XML namespace is accepted.
                if (root == null || root.Name.LocalName != "SignAssembly")
                {
                    LogUtility.LogError("SignAssembly.XMLOpen: " + path + " holds no SignAssembly.");
                    return null;
                }
                // The structure starts as "Panel and Post" and is replaced only when loadSettings
                // is true.
                SignAssembly assembly = new SignAssembly
                {
                    Name = Text(root, "Name"),
                    DisplayName = Text(root, "DisplayName"),
                    Structure = StructurePanelAndPost,
                };
                DateTime created;
                // A missing or unparsable time leaves the construction time in place.
                if (DateTime.TryParse(Text(root, "CreatedTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created))
                {
                    assembly.CreatedTime = created;
                }
                foreach (XElement e in root.Elements("Panel"))
                {
                    // Application and class first: the PanelName setter looks the definition up by
                    // them and clears PanelSize; the stored values then overwrite what it derived.
                    SignPanel panel = new SignPanel { Application = Text(e, "Application"), PanelClass = Text(e, "PanelClass") };
                    panel.PanelName = Text(e, "PanelName");
                    panel.PanelSize = Text(e, "PanelSize");
                    panel.PanelDescription = Text(e, "PanelDescription");
                    panel.PanelNameDesc = Text(e, "PanelNameDesc");
                    panel.BlockName = Text(e, "BlockName");
                    panel.BlockLibrary = Text(e, "BlockLibrary");
                    panel.AssemblyName = Text(e, "AssemblyName");
                    panel.State = Text(e, "State");
                    panel.Location = Text(e, "Location");
                    double rotation;
                    // The rotation is parsed with the invariant culture, so "90.5" reads the same
                    // under any locale; an unreadable value gives 0.
                    panel.PanelRotation = double.TryParse(Text(e, "PanelRotation"), NumberStyles.Float, CultureInfo.InvariantCulture, out rotation) ? rotation : 0;
                    panel.PayItem = Text(e, "PayItem");
                    panel.PayName = Text(e, "PayName");
                    panel.PanelOnlyPayItem = Text(e, "PanelOnlyPayItem");
                    panel.Units = Text(e, "Units");
                    panel.Station = Text(e, "Station");
                    int i = 0;
                    // Fields has a preset length: extra Field elements are ignored, and missing
                    // ones leave the remaining entries as SignPanel sets them.
                    foreach (XElement field in e.Elements("Field").Take(panel.Fields.Count))
                    {
                        panel.Fields[i] = field.Value;
                        // A missing Used attribute gives false. A value that is not a valid
                        // boolean throws, and the outer catch then makes the whole open return
                        // null.
                        panel.FieldsUsed[i] = (bool?)field.Attribute("Used") ?? false;
                        i++;
                    }
                    assembly.Panels.Add(panel);
                }
                XElement p = root.Element("Post");
                if (loadSettings)
                {
                    // Missing attributes read as empty strings here, so a file without Structure
                    // leaves every kind flag false.
                    assembly.Structure = Text(root, "Structure");
                    assembly.Justification = Text(root, "Justification");
                }
                // With loadSettings but no Post element, the blank post of the new assembly stays.
                if (loadSettings && p != null)
                {
                    // Option is set after the four values its definition lookup matches on, and
                    // the stored BlockName overwrites the one that lookup chose.
                    SignPost post = new SignPost
                    {
                        Installation = Text(p, "Installation"),
                        Mounting = Text(p, "Mounting"),
                        State = Text(p, "State"),
                        SignType = Text(p, "SignType"),
                    };
                    post.Option = Text(p, "Option");
                    post.BlockName = Text(p, "BlockName");
                    post.PayItem = Text(p, "PayItem");
                    post.PayName = Text(p, "PayName");
                    post.Units = Text(p, "Units");
                    post.AssemblyName = Text(p, "AssemblyName");
                    foreach (XElement item in p.Elements("PayItemEntry"))
                    {
                        // A missing child element gives an empty string.
                        post.PayItems.Add(new PayItemEntry { PayItemNumber = (string)item.Element("PayItemNumber") ?? "", PayItemDescription = (string)item.Element("PayItemDescription") ?? "" });
                    }
                    assembly.Post = post;
                }
                return assembly;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller sees nothing but null.
                LogUtility.LogError("SignAssembly.XMLOpen: " + path + ": " + ex.Message);
                return null;
            }
        }
        private static string Text(XElement element, string attribute)
        {
            // A missing attribute always yields an empty string, never null, so the setters above
            // never receive null.
            return (string)element.Attribute(attribute) ?? String.Empty;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
