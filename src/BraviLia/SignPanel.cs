/*
 * Holds one sign panel's data for a bound view: its name and class, placement geometry, place on
 * the sign face, size, pay item data and six user input fields. Most settable properties raise
 * PropertyChanged. Setting PanelName looks up a definition in SignsApp.appSettings.panelDefs by
 * Application, PanelClass and the name, fills block name, library and description from it, and
 * clears the PanelSize text. So Application and PanelClass are expected before PanelName, and
 * PanelSize after it. Setting PanelSize parses a feet-and-inches string into width, height and
 * bottom in inches, which Area turns into square feet.
 */
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Common;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using SignsCommon;

namespace BraviLia
{
    public class SignPanel : System.ComponentModel.INotifyPropertyChanged
    {
        private Range3d blockExtents;

        public Range3d BlockExtents
        {
            get { return blockExtents; }
            set { blockExtents = value; }
        }

        // Point to insert block in View Coordinates.
        private Point3d blockPlacementPoint;

        public Point3d BlockPlacementPoint
        {
            get { return blockPlacementPoint; }
            set { blockPlacementPoint = value; }
        }

        // Point to insert block in World Coordinates.
        private DPoint3d blockPlacementPointNet;

        public DPoint3d BlockPlacementPointNet
        {
            get { return blockPlacementPointNet; }
            set { blockPlacementPointNet = value; }
        }

        private string panelName = String.Empty;
        public string PanelName
        {
            get
            {
                return panelName;
            }
            set
            {
                try
                {
                    // An unchanged name returns early, so the lookup does not run again and
                    // PanelSize is not cleared.
                    if (panelName == value)
                        return;

                    // Stored before the lookup because the predicate reads the PanelName property,
                    // which must already return the new value.
                    panelName = value;

                    // Apply Name/Desc to Block, Library, Desc.
                    if (SignsApp.appSettings.panelDefs.Any(a => a.App.ToLower().Contains(Application.ToLower()) && a.ClassName.ToLower().Contains(PanelClass.ToLower()) && a.PanelName.ToLower() == PanelName.ToLower()))
                    {
                        // Matching is case-insensitive substring containment on App and ClassName,
                        // and the whole PanelName: a name "R1" does not match a definition named
                        // "R1-1". The first definition in panelDefs order wins.
                        PanelDef panelDef = SignsApp.appSettings.panelDefs.First(a => a.App.ToLower().Contains(Application.ToLower()) && a.ClassName.ToLower().Contains(PanelClass.ToLower()) && a.PanelName.ToLower() == PanelName.ToLower());
                        // Backing fields are assigned directly, so only "PanelName" is raised, not
                        // BlockName or PanelNameDesc. For example, name "R1-1" with description
                        // "Abc" gives PanelNameDesc "R1-1 [Abc]".
                        blockName = panelDef.PanelBlock;
                        blockLibrary = panelDef.ClassLibrary;
                        panelDescription = panelDef.PanelDesc;
                        panelNameDesc = panelName + " [" + panelDescription + "]";
                    }
                    else
                    {
                        // With no matching definition, all four values become empty, including
                        // PanelNameDesc, rather than a name followed by empty brackets.
                        blockName = String.Empty;
                        blockLibrary = String.Empty;
                        panelDescription = String.Empty;
                        panelNameDesc = String.Empty;
                    }

                    // Every real name change clears the size text without raising PanelSize, while
                    // width, height and bottom keep their old numbers. Clearing it also means
                    // setting the same size text again is not skipped by the PanelSize equality
                    // check.
                    panelSize = String.Empty;

                    NotifyPropertyChanged("PanelName");
                }
                catch (Exception ex) { LogUtility.LogError("SignPanel - PanelName: " + ex.Message); }
            }
        }

        /// <summary>
        /// Builds a new panel from the backing fields. Fields and FieldsUsed are copied element by
        /// element into the new instance's own collections, so editing one panel's fields does not
        /// change the other. PropertyChanged subscribers are not carried over. On an exception the
        /// error is logged and null is returned.
        /// </summary>
        public SignPanel Copy()
        {
            try
            {
                SignPanel copy = new SignPanel();
                copy.application = this.application;
                copy.assemblyName = this.assemblyName;
                copy.blockExtents = this.blockExtents;
                copy.blockLibrary = this.blockLibrary;
                copy.BlockName = this.blockName;
                copy.blockPlacementPoint = this.blockPlacementPoint;
                copy.blockPlacementPointNet = this.blockPlacementPointNet;
                copy.bottom = this.bottom;
                copy.column = this.column;
                copy.front = this.front;
                copy.height = this.height;
                copy.panelClass = this.panelClass;
                copy.panelDescription = this.panelDescription;
                copy.panelName = this.panelName;
                copy.panelNameDesc = this.panelNameDesc;
                copy.panelSize = this.panelSize;
                copy.payitem = this.payitem;
                copy.payname = this.payname;
                copy.panelonlypayitem = this.panelonlypayitem;
                copy.panelRotation = this.panelRotation;
                copy.row = this.row;
                copy.state = this.state;
                copy.station = this.station;
                copy.units = this.units;
                copy.width = this.width;
                // Assumes at least six entries on both sides. If Fields or FieldsUsed were
                // replaced through its setter with a shorter collection, indexing throws and Copy
                // returns null.
                for (int i = 0; i < 6; i++)
                {
                    copy.fields[i] = this.fields[i];
                    copy.fieldsUsed[i] = this.fieldsUsed[i];
                }
                return copy;
            }
            catch (Exception ex) { LogUtility.LogError("SignPanel - Copy: " + ex.Message); }
            return null;
        }

        // Panel facing direction: T = Front, F = Back.
        private bool front = true;

        /// <summary> Panel facing direction: T = Front, F = Back.</summary>
        public bool Front
        {
            get { return front; }
            set { front = value; }
        }

        private string assemblyName = String.Empty;

        /// <summary> Name of saved cell in .dgnlib.</summary>
        public string AssemblyName
        {
            get { return assemblyName; }
            set { assemblyName = value; }
        }

        private string blockLibrary = String.Empty;

        /// <summary> Library for Block Name.</summary>
        public string BlockLibrary
        {
            get { return blockLibrary; }
            set { blockLibrary = value; }
        }

        private string blockName = String.Empty;

        /// <summary> Name of Block in Library.</summary>
        public string BlockName
        {
            get { return blockName; }
            set { blockName = value; }
        }

        private string panelDescription = String.Empty;

        /// <summary> Panel Design type description.
        /// <para>Set automatically when Panel Name is set.</para></summary>
        public string PanelDescription
        {
            get { return panelDescription; }
            set { panelDescription = value; }
        }

        private ObservableCollection<string> fields = new ObservableCollection<string>();

        /// <summary> Input fields from user entry.</summary>
        public ObservableCollection<string> Fields
        {
            get { return fields; }
            set { fields = value; }
        }

        private ObservableCollection<bool> fieldsUsed = new ObservableCollection<bool>();

        /// <summary> True if corresponding Field is used.</summary>
        public ObservableCollection<bool> FieldsUsed
        {
            get { return fieldsUsed; }
            set { fieldsUsed = value; }
        }

        /// <summary> Panel Location (Front or Back, Row and Column.</summary>
        public string Location
        {
            get
            {
                // For example, front, row 2 and column 3 give "F(2,3)"; the back side gives
                // "B(2,3)".
                string side = front ? "F" : "B";
                return side + "(" + row.ToString() + "," + column.ToString() + ")";
            }
            set
            {
                try
                {
                    string s = value;
                    char[] c = { '(', ',', ')' };
                    // Input containing none of the three delimiters is ignored silently; one
                    // delimiter is enough to continue parsing.
                    if (s.IndexOfAny(c) < 0)
                    {
                        return;
                    }
                    // Any first character other than 'F' selects the back side.
                    if (s[0] == 'F')
                        front = true;
                    else
                        front = false;
                    // Skips the side letter and '(' by assuming exactly one character before '('.
                    // Trace for "B(4,1)": s becomes "4,1)", row = 4, s becomes "1)", column = 1.
                    s = s.Substring(2);
                    row = Int32.Parse(s.Substring(0, s.IndexOf(',')));
                    s = s.Substring(s.IndexOf(',') + 1);
                    // A missing ',' or ')' or a non-numeric part throws, and the error is written
                    // to the console. front, and possibly row, may already have changed by then.
                    // Row and Column are assigned through their fields, so only "Location" is
                    // raised.
                    column = Int32.Parse(s.Substring(0, s.IndexOf(')')));

                    NotifyPropertyChanged("Location");
                }
                catch (Exception ex) { Console.WriteLine("SignPanel - Location: " + ex.Message); }
            }
        }

        private int row;
        public int Row
        {
            get { return row; }
            set { row = value; NotifyPropertyChanged("Row"); }
        }

        private int column;
        public int Column
        {
            get { return column; }
            set { column = value; NotifyPropertyChanged("Column"); }
        }

        private string application = "Conventional";
        public string Application
        {
            get { return application; }
            set { application = value; NotifyPropertyChanged("Application"); }
        }

        private string panelClass = "Regulatory(R)";
        public string PanelClass
        {
            get { return panelClass; }
            set { panelClass = value; NotifyPropertyChanged("PanelClass"); }
        }

        private string panelNameDesc = String.Empty;
        public string PanelNameDesc
        {
            get { return panelNameDesc; }
            set { panelNameDesc = value; NotifyPropertyChanged("PanelNameDesc"); }
        }

        // String w x h x b in feet and inches, width * height * bottom are values in inches.
        private int width;
        public int Width
        {
            get { return width; }
            set { width = value; }
        }
        private int height;
        public int Height
        {
            get { return height; }
            set { height = value; }
        }
        private int bottom;
        public int Bottom
        {
            get { return bottom; }
            set { bottom = value; }
        }

        /// <summary> Size in feet and inches.
        /// <para>When set, parse panelSize into integer values for width, height, (bottom) in inches.</para></summary>
            
        private string panelSize = String.Empty;
        public string PanelSize
        {
            get
            {
                return panelSize;
            }
            // Blank or digitless input is ignored. A malformed 'x' layout zeroes the dimensions
            // but keeps the old text. Parse errors zero the dimensions but still store the new
            // text.
            set
            {
                try
                {
                    if (panelSize == value)
                        return;

                    // Only a lowercase 'x' separates dimensions. An uppercase 'X' is dropped by
                    // the filter below, so "22X30" parses as the single number 2230.
                    bool allDigits = !value.Contains("x");
                    // Spaces, letters and decimal points are removed, so "1.5'" becomes "15'",
                    // which is 15 feet.
                    string allowedChars = new string((from c in value
                                                        where char.IsDigit(c) || c == 'x' || c == '"' || c == '\''
                                                        select c).ToArray());


                    // if numbers only then there must be at least one character.
                    if (allDigits)
                    {
                        // Text with no digits or unit marks, such as "" or "abc", changes nothing,
                        // including the stored text, and raises no notification.
                        if (allowedChars.Length == 0)
                            return;
                    }
                    else
                    {
                        // there must be at least one 'x', but only 1 'x'.
                        // second 'x' allowed for signs with 3 dimensions, e.g., Triangular.
                        int times = allowedChars.Count(c => c == 'x');
                        // One 'x' gives width x height, and two give a third dimension stored in
                        // bottom. Other counts, or an 'x' first or last, zero the dimensions and
                        // return before panelSize is stored. PanelSize then still reads the old
                        // text while Width reads 0, and nothing is raised.
                        if ((times != 1 && times != 2) || allowedChars.IndexOf('x') == 0 || allowedChars.IndexOf('x') == allowedChars.Length - 1)
                        {
                            width = 0;
                            height = 0;
                            bottom = 0;
                            return;
                        }
                    }

                    try
                    {
                        // 22"x30" or 8'x42" or 1.5'x30" etc.
                        System.Text.StringBuilder building = new System.Text.StringBuilder();
                        // Each dimension is built from a feet part and an inches part. howmany
                        // counts the 'x' marks passed: 0 means width, 1 height, and 2 or more
                        // bottom.
                        int widthFeet = 0;
                        int widthInches = 0;
                        int heightFeet = 0;
                        int heightInches = 0;
                        int bottomFeet = 0;
                        int bottomInches = 0;
                        int howmany = 0;

                        // Digits accumulate in building until a mark ends the number. Trace for
                        // 8'x42": "8" then ' gives widthFeet 8, 'x' moves to height, "42" then "
                        // gives heightInches 42. The result is width 96 and height 42.
                        foreach (char c in allowedChars)
                        {
                            if (char.IsDigit(c))
                            {
                                building.Append(c);
                                continue;
                            }
                            else if (c == '\'')
                            {
                                // A foot mark replaces rather than adds to the feet value. A mark
                                // with no digits before it, as in "''", makes int.Parse fail, and
                                // the inner catch zeroes the dimensions.
                                if (howmany == 0)
                                    widthFeet = int.Parse(building.ToString());
                                else if (howmany == 1)
                                    heightFeet = int.Parse(building.ToString());
                                else
                                    bottomFeet = int.Parse(building.ToString());
                            }
                            else if (c == '"')
                            {
                                if (howmany == 0)
                                    widthInches = int.Parse(building.ToString());
                                else if (howmany == 1)
                                    heightInches = int.Parse(building.ToString());
                                else
                                    bottomInches = int.Parse(building.ToString());
                            }
                            else if (c == 'x')
                            {
                                // A bare number before 'x' counts as inches: "22x30" gives
                                // widthInches 22 here and heightInches 30 after the loop.
                                if (building.Length > 0)
                                {
                                    if (howmany == 0)
                                        widthInches += int.Parse(building.ToString());
                                    else if (howmany == 1)
                                        heightInches += int.Parse(building.ToString());
                                    else
                                        bottomInches += int.Parse(building.ToString());
                                }
                                howmany++;
                            }
                            // Cleared after every non-digit, so each number is used once.
                            building.Clear();
                        }

                        // inches is last chunk, of the dimension after the last 'x' (or of the
                        // width when there is no 'x').
                        if (building.Length > 0)
                        {
                            // A trailing bare number counts as inches of the current dimension:
                            // "30" alone gives width 30.
                            if (howmany == 0)
                                widthInches += int.Parse(building.ToString());
                            else if (howmany == 1)
                                heightInches += int.Parse(building.ToString());
                            else
                                bottomInches += int.Parse(building.ToString());
                        }

                        // some signs define their readable area size, e.g., W20-1 = 45"x72".
                        if (widthFeet * 12 + widthInches > 999)
                        {
                            // Each dimension is capped at 999 inches; for example 90' is 1080
                            // inches and becomes 999. A digit run too long for int throws instead
                            // and reaches the inner catch.
                            widthFeet = 0;
                            widthInches = 999;
                        }
                        if (heightFeet * 12 + heightInches > 999)
                        {
                            heightFeet = 0;
                            heightInches = 999;
                        }
                        if (bottomFeet * 12 + bottomInches > 999)
                        {
                            bottomFeet = 0;
                            bottomInches = 999;
                        }

                        // For example, 2'6" gives 2 * 12 + 6 = 30 inches.
                        width = widthFeet * 12 + widthInches;
                        height = heightFeet * 12 + heightInches;
                        bottom = bottomFeet * 12 + bottomInches;

                    }
                    catch
                    {
                        // Any parse failure zeroes all three dimensions, but the text is still
                        // stored and notified below.
                        width = 0;
                        height = 0;
                        bottom = 0;
                    }

                    // If an exception occurs then this property is not set, but panelSize is.
                    panelSize = value;
                    // Only PanelSize and Area are raised; Width, Height and Bottom change
                    // silently.
                    NotifyPropertyChanged("PanelSize");
                    NotifyPropertyChanged("Area");
                }
                catch (Exception ex) { Console.WriteLine("SignPanel - PanelSize: " + ex.Message); }
            }
        }

        private string station = String.Empty;
        public string Station
        {
            get { return station; }
            set { station = value; NotifyPropertyChanged("Station"); }
        }
        
        private string state = String.Empty;
        public string State
        {
            get { return state; }
            set { state = value; NotifyPropertyChanged("State"); }
        }
        
        private string payitem = String.Empty;
        public string PayItem
        {
            get { return payitem; }
            set { payitem = value; NotifyPropertyChanged("PayItem"); }
        }

        private string payname = String.Empty;
        public string PayName
        {
            get { return payname; }
            set { payname = value; NotifyPropertyChanged("PayName"); }
        }

        private string panelonlypayitem = String.Empty;
        public string PanelOnlyPayItem
        {
            get { return panelonlypayitem; }
            set { panelonlypayitem = value; NotifyPropertyChanged("PanelOnlyPayItem"); }
        }

        private double panelRotation;
        public double PanelRotation
        {
            get { return panelRotation; }
            set { panelRotation = value; NotifyPropertyChanged("PanelRotation"); }
        }

        private string units = String.Empty;
        public string Units
        {
            get { return units; }
            set { units = value; NotifyPropertyChanged("Units"); }
        }

        public double Area
        {
            get
            {
                // Dimensions are in inches, and each result is divided by 144 to give square feet.
                const double PI = Math.PI;
                const double SQUARE_INCHES_PER_SQUARE_FOOT = 144d;

                if (PanelDescription == "[Stop]")   // Octagonal
                {
                    // Only the exact description "[Stop]" takes this branch, and height is
                    // ignored. L is the leg of each cut corner triangle. For width 30, L is about
                    // 8.79, each corner removes about 38.6, and the octagon is 900 - 154.4 = 745.6
                    // square inches, about 5.18 square feet.
                    double L = width * (Math.Sqrt(2.0) - 1) / Math.Sqrt(2.0);
                    double aParallel = 0.5 * L * L;  // small triangle with width = corner, height = corner
                    double areaOctagon = width * width - 4 * aParallel;
                    return areaOctagon / SQUARE_INCHES_PER_SQUARE_FOOT;
                }
                else if (width != 0 && height == 0 && bottom == 0)        // round
                {
                    // Width alone is treated as a circle's diameter: 36 gives π/4 * 1296 / 144 ≈
                    // 7.07 square feet.
                    return PI / 4 * Width * Width / SQUARE_INCHES_PER_SQUARE_FOOT;
                }
                else if (width != 0 && height != 0 && bottom != 0)        // Triangular
                {
                    // Three equal sides are treated as an equilateral triangle: 36 gives 0.433 *
                    // 1296 / 144 ≈ 3.90 square feet. Unequal sides use half of width times height.
                    if (width == height && width == bottom)
                    {
                        return 0.25 * Math.Sqrt(3.0) * Width * Height / SQUARE_INCHES_PER_SQUARE_FOOT;
                    }
                    return 0.5 * Width * Height / SQUARE_INCHES_PER_SQUARE_FOOT;
                }

                // Rectangles and all remaining cases land here: 24x30 gives 720 / 144 = 5.0 square
                // feet, and a zero width gives 0.
                return Width * Height / SQUARE_INCHES_PER_SQUARE_FOOT;
            }
        }

        public void ClearFields()
        {
            // Resets the six entries in place rather than replacing the collections, so bindings
            // to Fields and FieldsUsed stay attached. Assumes six entries, as the constructor
            // creates.
            for (int i = 0; i < 6; i++)
            {
                fields[i] = String.Empty;
                fieldsUsed[i] = false;
            }
        }

        public SignPanel()
        {
            // Creates the six entries that Copy and ClearFields index by position.
            for (int i = 0; i < 6; i++)
            {
                fields.Add(String.Empty);
                fieldsUsed.Add(false);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Skips raising when nothing is subscribed. Every caller in this class passes the name
            // explicitly rather than relying on CallerMemberName.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
