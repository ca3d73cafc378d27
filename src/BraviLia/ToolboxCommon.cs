/*
 * Provides WPF helpers for the sign tools, plus a report routine that checks block names in an XML
 * document against MicroStation cell libraries. State is a plain XML-serializable record of line
 * styling, layers and a pay item default, with name, set and key stored as attributes. Two value
 * converters serve bindings: one maps a bool to the strings "Auto" or "0", and the other turns
 * typed height-by-width text into a normalised feet-and-inches string. HighlightStep flashes a
 * colour property of an element. ValidateCellsAvailable reads the document twice, once for panels
 * and once for posts, and writes one text report.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BraviLia
{
    /// <summary>
    /// The class shape mirrors the XML: the six string properties serialize as child elements, and
    /// name, set and key serialize as attributes. XmlSerializer relies on the implicit public
    /// parameterless constructor, so any constructor with parameters must be added alongside an
    /// empty one.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class State
    {
        private string lineColorField;

        private string lineTypeField;

        private string lineWeightField;

        private string postLayerField;

        private string panelLayerField;

        private string payItemDefaultField;

        private string nameField;

        private bool setField;

        private byte keyField;

        /// <remarks/>
        public string LineColor
        {
            get
            {
                return this.lineColorField;
            }
            set
            {
                this.lineColorField = value;
            }
        }

        /// <remarks/>
        public string LineType
        {
            get
            {
                return this.lineTypeField;
            }
            set
            {
                this.lineTypeField = value;
            }
        }

        /// <remarks/>
        public string LineWeight
        {
            get
            {
                return this.lineWeightField;
            }
            set
            {
                this.lineWeightField = value;
            }
        }

        /// <remarks/>
        public string PostLayer
        {
            get
            {
                return this.postLayerField;
            }
            set
            {
                this.postLayerField = value;
            }
        }

        /// <remarks/>
        public string PanelLayer
        {
            get
            {
                return this.panelLayerField;
            }
            set
            {
                this.panelLayerField = value;
            }
        }

        /// <remarks/>
        public string PayItemDefault
        {
            get
            {
                return this.payItemDefaultField;
            }
            set
            {
                this.payItemDefaultField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool @set
        {
            get
            {
                return this.setField;
            }
            set
            {
                this.setField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte key
        {
            get
            {
                return this.keyField;
            }
            set
            {
                this.keyField = value;
            }
        }
    }

    public class FieldVisibility : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// A true value gives "Auto" and false gives "0". A null or non-bool value makes the
        /// unboxing cast throw; the error is logged and the result is also "0".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if ((bool)value)
                {
                    return "Auto";
                }
            }
            catch (Exception e)
            {
                Common.LogUtility.LogEx(e);
            }
            return "0";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Passes values through unchanged on the way to the view, and normalises typed sizes on the
    /// way back.
    /// </summary>
    public class FieldDimensions : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return value;
            }
            catch (Exception e)
            {
                Common.LogUtility.LogEx(e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Works in four stages: keep only digits, x, double quote and apostrophe; collapse
        /// repeated unit marks; return the filtered text as is unless it has exactly one inner x;
        /// otherwise parse feet and inches per side, cap each side and rebuild. For example, 5' 3"
        /// x 24 filters to 5'3"x24 and comes back as 5'3"x24", because bare inches are never
        /// converted to feet.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Letters, spaces and an uppercase X are all dropped, so only a lowercase x
                // separates height from width. For example, 5' 3" X 24 has no x left and is
                // returned as 5'3"24.
                string text = new string(value.ToString().Where((char c) => Char.IsDigit(c)
                || c == 'x' || c == '"' || c == '\'').ToArray());

                var output = new StringBuilder();

                // A skipped mark does not update lastchar, so a whole run of marks after a mark
                // collapses to the first one; for example, 6'"" becomes 6'.
                var lastchar = ' ';
                foreach (var c in text)
                {
                    if ((lastchar == '"' || lastchar == '\''))
                    {
                        switch (c)
                        {
                            case '"': continue;
                            case '\'': continue;
                        }
                    }

                    lastchar = c;
                    output.Append(c);
                }
                text = output.ToString();
                output.Clear();

                // No x, more than one x, or an x at either end leaves nothing to split into height
                // and width, so the filtered text is handed back unchanged; for example, 12x stays
                // 12x.
                if (text.Count(c => c == 'x') != 1 || text.IndexOf('x') == 0 || text.IndexOf('x') == text.Length - 1)
                {
                    return text;
                }

                var heightFeet = 0;
                var heightInches = 0;
                var widthFeet = 0;
                var widthInches = 0;
                // Digits gather in output until a mark or the x ends them. readingHeight chooses
                // which side they belong to and flips once, at the x.
                var readingHeight = true;

                try
                {
                    foreach (var c in text)
                    {
                        if (char.IsDigit(c))
                        {
                            output.Append(c);
                            continue;
                        }
                        // A mark assigns its value rather than adding it, so a second feet value
                        // on the same side replaces the first: 3'4'x1 gives height feet 4 and
                        // returns 4'x1".
                        if (c == '\'')
                        {
                            if (readingHeight)
                            {
                                heightFeet = int.Parse(output.ToString());
                            }
                            else
                            {
                                widthFeet = int.Parse(output.ToString());
                            }
                        }
                        else if (c == '"')
                        {
                            if (readingHeight)
                            {
                                heightInches = int.Parse(output.ToString());
                            }
                            else
                            {
                                widthInches = int.Parse(output.ToString());
                            }
                        }
                        else if (c == 'x')
                        {
                            // An x that comes straight after a mark has no pending digits, so it
                            // only switches to the width side.
                            if (output.Length > 0)
                            {
                                if (readingHeight)
                                {
                                    // Digits before 'x' with no unit are inches, added to the
                                    // inches already read. For example, 5"3x gives height inches 8.
                                    heightInches += int.Parse(output.ToString());
                                }
                                else
                                {
                                    widthInches += int.Parse(output.ToString());
                                }
                            }
                            readingHeight = false;
                        }
                        // Clearing after every non-digit keeps each number separate from the next.
                        output.Clear();
                    }
                    if (output.Length > 0)
                    {
                        // Trailing digits after the 'x' with no unit are width inches, added in
                        // the same way.
                        widthInches += int.Parse(output.ToString());
                    }

                    // maximum height/width allowed
                    if (((heightFeet * 12) + heightInches) > 999)
                    {
                        // For example, 83'4" is 83×12+4 = 1000 inches, which is over the cap, so
                        // that side becomes 0 feet and 999 inches and is shown as 999".
                        heightFeet = 0;
                        heightInches = 999;
                    }
                    if (((widthFeet * 12) + widthInches) > 999)
                    {
                        widthFeet = 0;
                        widthInches = 999;
                    }

                    // Zero parts are left out of the rebuilt string, so 5'0"x2' comes back as
                    // 5'x2'. A side that sums to zero leaves only the x on that side; for example,
                    // 0x3 gives x3".
                    var sizestring = string.Empty;

                    if (heightFeet != 0)
                    {
                        sizestring += heightFeet.ToString() + "'";
                    }
                    if (heightInches != 0)
                    {
                        sizestring += heightInches.ToString() + "\"";
                    }
                    sizestring += "x";
                    if (widthFeet != 0)
                    {
                        sizestring += widthFeet.ToString() + "'";
                    }
                    if (widthInches != 0)
                    {
                        sizestring += widthInches.ToString() + "\"";
                    }

                    return sizestring;
                }
                catch
                {
                    // Any parse failure ends here and returns the filtered text. This covers a
                    // mark with no digits before it, as in 5x'3, and a digit run too large for
                    // int.
                    return text;
                }
            }
            catch (Exception e)
            {
                // Reached for failures outside the parse block, such as a null value making
                // ToString throw; the error is logged and an empty string is returned.
                Common.LogUtility.LogEx(e);
            }
            return string.Empty;
        }
    }

    public class ToolboxCommon
    {
        /// <summary>
        /// path is a property path resolved against fe and must reach an animatable Color;
        /// otherwise Begin throws and the error is logged. Success runs from White to DarkGreen and
        /// failure from Black to Red. Each iteration takes 0.5 s out and 0.5 s back and runs three
        /// times, about 3 s in all. FillBehavior.Stop then drops the animated value, so the
        /// property shows its own value again.
        /// </summary>
        public static void HighlightStep(FrameworkElement fe, string path, bool success)
        {
            try
            {
                var storyboard = new Storyboard();

                var animation = new ColorAnimation();
                if (success)
                {
                    animation.To = Colors.DarkGreen;
                    animation.From = Colors.White;
                }
                else
                {
                    animation.From = Colors.Black;
                    animation.To = Colors.Red;
                }
                animation.Duration = new Duration(TimeSpan.FromSeconds(0.5));
                animation.AutoReverse = true;
                animation.RepeatBehavior = new RepeatBehavior(3);
                animation.FillBehavior = FillBehavior.Stop;

                // Set the target of the animation to the element and specify the property to animate.
                Storyboard.SetTarget(animation, fe);
                Storyboard.SetTargetProperty(animation, new PropertyPath(path));

                // Add the animation to the Storyboard.
                storyboard.Children.Add(animation);

                // Begin the storyboard.
                storyboard.Begin();
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }
    }

    public static class CellValidation
    {
        static string SignsAppLogFileSpec { get { return Common.LogUtility.SignsAppLogFileSpec; } }

        static string CellsLogFileName { get { return "TalsaNexXmlCellsValidation.txt"; } }

        /// <summary>
        /// Returns 1 once the report is written and opened. Returns 0 when the document is missing,
        /// when the user does not confirm, or when an exception is caught and logged.
        /// </summary>
        public static int ValidateCellsAvailable(string TalsaNexXmlDocPath)
        {
            try
            {
                if (!System.IO.File.Exists(TalsaNexXmlDocPath))
                {
                    MessageBox.Show("PELTELIN.Signs.xml not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return 0;
                }

                // Only an OK answer continues; Cancel or closing the prompt returns 0 before any
                // file is read.
                if (System.Windows.MessageBox.Show("Cell validation will take several minutes to generate report." + System.Environment.NewLine +
                    " Continue?", "Cell Validation", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    return 0;

                Active.InfoMessage(TalsaNexXmlDocPath);

                var sBuild = new System.Text.StringBuilder();
                int totalcount = 0;
                int passcount = 0;
                // tag1 to tag6 hold the element name last seen at depths 1 to 6. Each is replaced
                // whenever a new element opens at its depth, so together they name the ancestors
                // of the element being read.
                string tag1 = string.Empty;
                string tag2 = string.Empty;
                string tag3 = string.Empty;
                string tag4 = string.Empty;

                string tag5 = string.Empty;
                string tag6 = string.Empty;
                string className = string.Empty;
                string blockName = string.Empty;
                string libName = string.Empty;

                passcount = 0;
                totalcount = 0;

                // This is the first pass, over panels. Depth counts the root element as 0, so the
                // expected shape is root, then SignPanels, then Class with name and library
                // attributes, then Panel with a block attribute.
                using (var reader = System.Xml.XmlReader.Create(TalsaNexXmlDocPath))
                {
                    // The reader from XmlReader.Create supplies line numbers through IXmlLineInfo,
                    // and the report uses them to point at each failing element.
                    var lineInfo = reader as System.Xml.IXmlLineInfo;

                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (reader.Depth == 1)
                            {  // SignPanels
                                tag1 = reader.Name;
                            }
                            else if (reader.Depth == 2) // Class
                            {
                                tag2 = reader.Name;
                                className = reader.GetAttribute("name");
                                libName = reader.GetAttribute("library");
                            }
                            else if (reader.Depth == 3) // Panel
                            {
                                // Every Panel under SignPanels and Class is added to the total
                                // before any check, so a missing block, a missing library or an
                                // unattached library all lower the pass ratio.
                                if (tag1 == "SignPanels" && tag2 == "Class" && reader.Name == "Panel")
                                {
                                    totalcount += 1;
                                    if (string.IsNullOrEmpty(reader.GetAttribute("block")))
                                    {
                                        sBuild.AppendLine(string.Format("Line {0}: Panel missing \"block\" attribute.", lineInfo.LineNumber));
                                    }
                                    else
                                    {
                                        blockName = reader.GetAttribute("block");

                                        string cellLib = string.Empty;
                                        // CUSTOM USE THE GUIDE LIBRARY
                                        if (SignsApp.appSettings.UseGuideSign(className))
                                            cellLib = Properties.Settings.Default.userCustomGuide;
                                        else
                                            cellLib = Properties.Settings.Default.userPanelBlockFolder + libName;


                                        // The chosen path is converted by
                                        // PWUtility.PWPathToLocalFileSpec before the existence
                                        // check, and the report names that converted path when the
                                        // file is missing. For non-guide classes the folder
                                        // setting and the library attribute are joined as written,
                                        // so any path separator must come from one of them.
                                        cellLib = PWUtility.PWPathToLocalFileSpec(cellLib, "ValidateCellsAvailable");
                                        if (!System.IO.File.Exists(cellLib))
                                        {
                                            sBuild.AppendLine(":Library: " + cellLib + ": is missing.");
                                            // continue skips the cell lookup, so a missing library
                                            // adds one report line for each panel that uses it.
                                            continue;
                                        }

                                        // The library is attached again for every panel, so each
                                        // lookup follows the library chosen for that panel's
                                        // class.
                                        SignsApp.microstation.AttachCellLibrary(cellLib, Bentley.Interop.MicroStationDGN.MsdConversionMode.msdConversionModeNone);
                                        // If no library ends up attached, the panel stays in the
                                        // total but gets neither a pass nor a report line.
                                        if (SignsApp.microstation.IsCellLibraryAttached)
                                        {
                                            // Cell names are matched with ==, an exact,
                                            // case-sensitive comparison against the block name.
                                            var foundCell = new Bentley.MstnPlatformNET.CellLibraryCollection(
                                                (Bentley.MstnPlatformNET.CellLibraryOptions)9).FirstOrDefault(a => a.Name == blockName);

                                            if (foundCell == null)
                                            {
                                                sBuild.AppendLine("Line " + lineInfo.LineNumber + ": Panel \"" + blockName + "\" not found in \"" + libName + "\".");
                                            }
                                            else
                                                passcount += 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The summary reads passed/total; for example, 40 panels found out of 42 gives
                    // Panel cells passed: 40/42.
                    sBuild.AppendLine(string.Format("Panel cells passed: {0}/{1}", passcount, totalcount));
                    sBuild.AppendLine("");
                }

                passcount = 0;
                totalcount = 0;
                // This is the second pass, over posts. The counters restart and the file is read
                // again from the top.
                using (var reader = System.Xml.XmlReader.Create(TalsaNexXmlDocPath))
                {
                    var lineInfo = reader as System.Xml.IXmlLineInfo;

                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (reader.Depth == 1)
                            {
                                tag1 = reader.Name;
                                continue;
                            }
                            if (reader.Depth == 2)
                            {
                                tag2 = reader.Name;
                                continue;
                            }
                            if (reader.Depth == 3)
                            {
                                tag3 = reader.Name;
                                continue;
                            }
                            if (reader.Depth == 4)  // Mounting
                            {
                                tag4 = reader.Name;
                                continue;
                            }
                            if (reader.Depth == 5)
                            {
                                tag5 = reader.Name;
                                continue;
                            }
                            // Depth 6 has no continue, but the depth 7 test below is then false,
                            // so nothing more happens for that element.
                            if (reader.Depth == 6) // SignType
                            {
                                tag6 = reader.Name;
                            }
                            if (reader.Depth == 7)  // Type
                            {
                                // Only depth 7 elements under SignPosts, Options,
                                // InstallationMethod, Mounting, State and SignType are checked,
                                // and all of them share the single library from userPostBlockLib.
                                if (tag1 == "SignPosts" && tag2 == "Options" && tag3 == "InstallationMethod" &&
                                    tag4 == "Mounting" && tag5 == "State" && tag6 == "SignType")
                                {
                                    totalcount += 1;
                                    if (string.IsNullOrEmpty(reader.GetAttribute("block_name")))
                                    {
                                        sBuild.AppendLine("Line " + lineInfo.LineNumber + ": Post missing \"block_name\" attribute.");
                                    }
                                    else
                                    {
                                        blockName = reader.GetAttribute("block_name");

                                        var cellLib = Properties.Settings.Default.userPostBlockLib;
                                        cellLib = PWUtility.PWPathToLocalFileSpec(cellLib, "ValidateCellsAvailable");
                                        // A missing post library adds one report line for each
                                        // post element that reaches this point.
                                        if (!System.IO.File.Exists(cellLib))
                                        {
                                            sBuild.AppendLine(":Library: " + cellLib + ": is missing.");
                                            continue;
                                        }

                                        SignsApp.microstation.AttachCellLibrary(cellLib, Bentley.Interop.MicroStationDGN.MsdConversionMode.msdConversionModeNone);

                                        if (SignsApp.microstation.IsCellLibraryAttached)
                                        {
                                            var foundCell = new Bentley.MstnPlatformNET.CellLibraryCollection(
                                                (Bentley.MstnPlatformNET.CellLibraryOptions)9).FirstOrDefault(a => a.Name == blockName);

                                            // This line names the library by its setting value,
                                            // not by the converted local path.
                                            if (foundCell == null)
                                            {
                                                sBuild.AppendLine(string.Format("Line {0}: Post \"{1}\" not found in \"{2}\".", lineInfo.LineNumber, blockName,
                                                    Properties.Settings.Default.userPostBlockLib));
                                            }
                                            else
                                            {
                                                Active.InfoMessage("Post = " + blockName);
                                                passcount += 1;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    sBuild.AppendLine(string.Format("Post cells passed: {0} / {1}", passcount, totalcount));
                }

                // The report goes to a fixed file name in the log folder, and a StreamWriter given
                // only a path replaces any earlier report.
                var sWriter = new System.IO.StreamWriter(SignsAppLogFileSpec + @"\" + CellsLogFileName);
                sWriter.Write(sBuild.ToString());
                sWriter.Close();
                // Starting a process on the file path opens the report in the program the system
                // associates with .txt files.
                System.Diagnostics.Process.Start(SignsAppLogFileSpec + @"\" + CellsLogFileName);
                return 1;
            }
            catch (Exception e)
            {
                Common.LogUtility.LogEx(e);
            }
            return 0;
        }
    }
}
