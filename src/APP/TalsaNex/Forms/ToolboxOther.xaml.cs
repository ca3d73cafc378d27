/*
 * Backs a WPF toolbox panel inside MicroStation that applies a light or dark theme, fills two
 * level pickers, filters angle keystrokes, and starts tools or drawing-wide updates from its
 * buttons. Match scale walks every graphic element of the active model. Shape cells are resized
 * from the text height of their linked label. Assembly cells are rescaled to the annotation scale,
 * their connectors are deleted and redrawn to each post, and post labels are rebuilt once at the
 * end. Several methods catch and log exceptions so failures stay inside the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Bentley.Interop.MicroStationDGN;
using BraviLia;
using Bentley.DgnPlatformNET.Elements;

namespace APP.TalsaNex.Forms
{
    /// <summary>
    /// Interaction logic for toolboxother.xaml
    /// </summary>
    public partial class ToolboxOther : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// InitializeComponent must run first because setFormTheme and SetLayers use the named
        /// controls it creates; the theme is applied before the level lists are filled.
        /// </summary>
        public ToolboxOther()
        {
            try
            {
                InitializeComponent();
                setFormTheme();
                SetLayers();
                labelLayer.Content = "Set Level:";

                // These controls are collapsed rather than hidden, so they take no layout space in
                // the panel.
                labelSetLayer.Visibility = Visibility.Collapsed;
                chkConnectorLayer.Visibility = Visibility.Collapsed;
                btnConnectXref.Visibility = Visibility.Collapsed;
                expPlacement.Visibility = Visibility.Collapsed;
                btnGroupLabels.Visibility = Visibility.Collapsed;
                btnUnGroupLabels.Visibility = Visibility.Collapsed;
                exQuickBar.Visibility = Visibility.Collapsed;

                labelJigLayer.Content = "Set Level:";
            }
            catch (Exception ex)
            {
                // Only logged, so a failure part way leaves the panel constructed but possibly
                // without a theme or level list.
                Common.LogUtility.LogEx(ex);
            }
        }

        public void setFormTheme()
        {
            try
            {
                // Reads MicroStation's dark-theme user preference; after the int cast, 0 selects
                // the light theme and any other value selects the dark one.
                var isDarkTheme = SignsApp.microstation.GetCExpressionValue("userPrefsP->flags.useDarkTheme", null);
                string themeSource = (int)isDarkTheme == 0 ? "pack://application:,,,/BraviLia;component/Forms/ThemeLightMS.xaml" : "pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml";
                ResourceDictionary rdFormTheme = new ResourceDictionary
                {
                    Source = new Uri(themeSource, UriKind.Absolute)
                };
                // Clearing first means repeated calls swap the theme instead of stacking
                // dictionaries.
                this.Resources.MergedDictionaries.Clear();
                this.Resources.MergedDictionaries.Add(rdFormTheme);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Common.ThemeUtility.IsWindowsInDarkMode())
                {
                    var themeUri = new Uri("pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml", UriKind.Absolute);
                    var newTheme = new ResourceDictionary { Source = themeUri };
                    // Added without clearing, so it sits after the dictionary from setFormTheme,
                    // and in WPF the later merged dictionary wins for duplicate keys; Windows dark
                    // mode therefore overrides a light MicroStation theme.
                    this.Resources.MergedDictionaries.Add(newTheme);
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Both combo boxes get the same sorted level list, and each restores its saved setting
        /// when that level still exists.
        /// </summary>
        public void SetLayers()
        {
            try
            {
                string connectorLayer = BraviLia.Properties.Settings.Default.userConnectorLayer;
                string userJigLayer = BraviLia.Properties.Settings.Default.userLabelJigLayer;

                // Cleared so that calling this again does not duplicate entries.
                cbConnectorLayer.Items.Clear();
                cbJigLayer.Items.Clear();

                List<string> allLevel = new List<string>();
                Common.LevelUtility.BuildLayerList(ref allLevel);
                allLevel = allLevel.OrderBy(x => x, new Common.Forms.NaturalStringComparer()).ToList();

                foreach (string Level in allLevel)
                {
                    cbConnectorLayer.Items.Add(Level);
                    cbJigLayer.Items.Add(Level);
                }

                // If the saved connector level no longer exists, the box text is left as it is;
                // the jig box instead falls back below.
                if (cbConnectorLayer.Items.Contains(connectorLayer))
                {
                    cbConnectorLayer.Text = connectorLayer;
                }

                if (cbJigLayer.Items.Contains(userJigLayer))
                {
                    cbJigLayer.Text = userJigLayer;
                }
                else
                {
                    // With no saved jig level in the list, level "0" is shown.
                    cbJigLayer.Text = "0";
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SignsApp.microstation.CommandState.StartLocate(new DrawConnector());
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void btnCleanUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new WindowCleanUp().Show();
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void btnGroupLabels_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnUpdateAlignment_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnRemoveAssocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SignsApp.microstation.CommandState.StartLocate(new RemoveAlignmentName());
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void btnUnGroupLabels_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnConnectXref_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rejects a keystroke unless it contains only digits, '-' or '.', and unless the resulting
        /// text stays strictly between -360 and 360.
        /// </summary>
        private void tbAngle_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                double angle = 0;
                string inputText = e.Text;
                string cleanedText = new string(inputText.Where(c => char.IsDigit(c) || c == '-' || c == '.').ToArray());

                // Any character removed by the filter makes the strings differ, so the whole
                // keystroke is dropped.
                if (inputText != cleanedText)
                {
                    e.Handled = true;
                    return;
                }

                // The value typed: the box's text with this keystroke put in at the caret.
                double.TryParse(this.tbAngle.Text.Remove(this.tbAngle.SelectionStart, this.tbAngle.SelectionLength).Insert(this.tbAngle.SelectionStart, inputText), out angle);

                // You can also check if it's a valid angle range, e.g., -360 to 360 degrees
                if (angle <= -360 || angle >= 360)
                {
                    // Example: "35" with the caret at the end plus "5" gives 355 and is accepted;
                    // typing another "5" gives 3555 and is blocked. Text that does not parse, such
                    // as "-" alone, leaves angle at 0 and is accepted.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
                // Any error drops the keystroke as well.
                e.Handled = true;
            }
        }

        private void btnQuick_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Resizes shape and assembly cells across the active model, then redraws connectors and
        /// rebuilds post labels; elements of any other kind are skipped.
        /// </summary>
        private async Task DoWorkMatchScale()
        {
            // Collected once and reused by ReplaceShape for every shape in the loop.
            List<LabelItemType> labelItemTypes = Common.ElementUtility.FindLabelItemTypesFromActiveDgnModel();

            try
            {
                Bentley.DgnPlatformNET.DgnModel dgnModel = SignsApp.GetActiveDgnModel();
                var elements = dgnModel.GetGraphicElements();

                foreach (Bentley.DgnPlatformNET.Elements.Element element in elements)
                {
                    if (SignsItemTypeLibrary.IsShapeElement(element))
                    {
                        ReplaceShape(element as CellHeaderElement, labelItemTypes);
                        continue;
                    }

                    if (SignsItemTypeLibrary.IsAssemblyElement(element))
                    {
                        // The stored element is fetched before the transform so that
                        // ReplaceInModel can overwrite that stored element with the changed one.
                        var oldElement = Bentley.DgnPlatformNET.Elements.Element.GetFromElementRef(element.GetNativeElementRef());

                        if (element is CellHeaderElement)
                        {
                            string assemblyName = BraviLia.TalsaNex.GetAssemblyNameFromAssembly(element);

                            if (!string.IsNullOrEmpty(assemblyName))
                            {
                                var assemblyScale = (element as CellHeaderElement).Scale;
                                Bentley.GeometryNET.DPoint3d transformOrigin = new Bentley.GeometryNET.DPoint3d(0, 0, 0);
                                (element as CellHeaderElement).GetTransformOrigin(out transformOrigin);

                                double scaleFactorAssembly = 1;
                                if (assemblyScale.X > 0.00001)
                                {
                                    // Example: X scale 2 and annotation scale 4 give a factor of
                                    // 2. An X scale at or below 0.00001 keeps the factor at 1, so
                                    // the division never uses a near-zero scale.
                                    scaleFactorAssembly = BraviLia.TalsaNex.GetAnnoScale / assemblyScale.X;
                                }

                                // Scaling about the cell's own transform origin keeps that point
                                // fixed, so the cell grows or shrinks in place.
                                var transformScaleAssembly = new Bentley.DgnPlatformNET.TransformInfo(Bentley.GeometryNET.DTransform3d.FromUniformScaleAndFixedPoint(transformOrigin, scaleFactorAssembly));

                                element.ApplyTransform(transformScaleAssembly);
                                element.ReplaceInModel(oldElement);

                                // The posts are found through the connectors, so before those are
                                // removed. The old connectors would no longer meet the resized
                                // assembly, so they are deleted and one is redrawn to every post.
                                List<PostItemType> postItemTypes = BraviLia.TalsaNex.FindAllPostsFromAssemblyElement(element);
                                BraviLia.TalsaNex.RemoveConnectorByItemId((long)element.ElementId);
                                foreach (PostItemType postItemType in postItemTypes)
                                {
                                    Bentley.DgnPlatformNET.Elements.Element shapeElement = postItemType.Element;
                                    string postId = postItemType.AssemblyName;

                                    // Both cells are looked up again by ID through the COM
                                    // interface, because DrawConnectorLine takes interop cell
                                    // elements; the new line joins the assembly's graphic group.
                                    Bentley.Interop.MicroStationDGN.Element newAssembly = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)element.ElementId);
                                    Bentley.Interop.MicroStationDGN.Element shape = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)shapeElement.ElementId);

                                    PlacementGuide.DrawConnectorLine(newAssembly.AsCellElement(), shape.AsCellElement(), postId, false, newAssembly.GraphicGroup);
                                }
                            }
                        }

                        continue;
                    }
                }

                // Run once after the loop, so labels reflect every rescaled assembly.
                LabelUtility.RecreatePostLabels();
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
            await Task.Run(() =>
            {
                return;
            });
        }

        /// <summary>
        /// Returns the style height of a text element, or of the first text inside a text node; any
        /// other element, or a node with no sub-elements, gives 0.
        /// </summary>
        private double GetTextHeight(Bentley.Interop.MicroStationDGN.Element element)
        {
            if (element.IsTextElement())
            {
                Bentley.Interop.MicroStationDGN.TextElement textElement = element as Bentley.Interop.MicroStationDGN.TextElement;

                return textElement.TextStyle.Height;
            }

            if (element.IsTextNodeElement())
            {
                Bentley.Interop.MicroStationDGN.TextNodeElement textNodeElement = element as Bentley.Interop.MicroStationDGN.TextNodeElement;
                Bentley.Interop.MicroStationDGN.ElementEnumerator tNodes = textNodeElement.GetSubElements();
                tNodes.Reset();

                while (tNodes.MoveNext())
                {
                    Bentley.Interop.MicroStationDGN.TextElement textElement = tNodes.Current.AsTextElement();

                    return textElement.TextStyle.Height;
                }
            }

            return 0;
        }

        /// <summary>
        /// Measures the cell's height as if it were unrotated. A clone is rotated back by the
        /// cell's rotation about its range centre, and the clone's Y extent is returned. The cell
        /// itself is not changed.
        /// </summary>
        private double GetCellTrueRangeHeight(CellHeaderElement cellHeaderElement)
        {
            Bentley.Interop.MicroStationDGN.CellElement cellElement = Common.ElementUtility.GetElementByID64((long)cellHeaderElement.ElementId) as Bentley.Interop.MicroStationDGN.CellElement;

            if (cellElement is null)
            {
                // 0 here makes ReplaceShape leave the shape as it is.
                return 0;
            }

            double cellRotation = PlacementGuide.GetAssemblyRotation(cellElement);
            Bentley.Interop.MicroStationDGN.Range3d range = cellElement.Range;
            Bentley.Interop.MicroStationDGN.Point3d originPoint = new Bentley.Interop.MicroStationDGN.Point3d() { X = (range.High.X + range.Low.X) / 2, Y = (range.High.Y + range.Low.Y) / 2 };

            Bentley.Interop.MicroStationDGN.CellElement rotatedCellElement = cellElement.Clone() as Bentley.Interop.MicroStationDGN.CellElement;
            // Rotating by the negative angle aligns the clone with the axes, so its range height
            // is the true shape height rather than the height of a tilted bounding box.
            rotatedCellElement.RotateAboutZ(ref originPoint, -cellRotation);

            return rotatedCellElement.Range.High.Y - rotatedCellElement.Range.Low.Y;
        }

        /// <summary>
        /// Finds the label whose element ID, as a string, equals the shape's LabelId and returns it
        /// through the COM interface; the first match wins, and null means no match.
        /// </summary>
        private Bentley.Interop.MicroStationDGN.Element GetLabelElement(CellHeaderElement shapeElement, List<LabelItemType> labelItemTypes)
        {
            ShapeItemType shapeItemType = new ShapeItemType(shapeElement);

            foreach (LabelItemType labelItemType in labelItemTypes)
            {
                if (labelItemType.Element.ElementId.ToString() == shapeItemType.LabelId)
                {
                    return Common.ElementUtility.GetElementByID64((long)labelItemType.Element.ElementId);
                }
            }

            return null;
        }

        /// <summary>
        /// Scales a shape so its unrotated height equals 1.5 times the label text height multiplied
        /// by the annotation scale. Shapes with no labels in the model, no matching label, or a zero
        /// text or shape height are skipped.
        /// </summary>
        private void ReplaceShape(CellHeaderElement shapeElement, List<LabelItemType> labelItemTypes)
        {
            if (labelItemTypes.Count == 0)
            {
                return;
            }

            var labelElement = GetLabelElement(shapeElement, labelItemTypes);
            if (labelElement == null)
            {
                return;
            }

            var textHeight = GetTextHeight(labelElement);

            var trueRangeHeight = GetCellTrueRangeHeight(shapeElement);
            // With no text height or no shape height there is no scale to match, and the shape is
            // left as it is.
            if (textHeight == 0 || trueRangeHeight == 0)
            {
                return;
            }
            // Example: shape height 6, text height 1 and annotation scale 2 give scaleFactor 4 and
            // factorImage 0.5, so the new height is 3, which is 1.5 × 1 × 2.
            var scaleFactor = trueRangeHeight / (1.5 * textHeight);

            double factorImage = BraviLia.TalsaNex.GetAnnoScale / scaleFactor;

            var oldElement = Bentley.DgnPlatformNET.Elements.Element.GetFromElementRef(shapeElement.GetNativeElementRef());

            Bentley.GeometryNET.DPoint3d transformOrigin = new Bentley.GeometryNET.DPoint3d(0, 0, 0);
            shapeElement.GetTransformOrigin(out transformOrigin);
            var shapeTransformScale = new Bentley.DgnPlatformNET.TransformInfo(Bentley.GeometryNET.DTransform3d.FromUniformScaleAndFixedPoint(transformOrigin, factorImage));

            // The fixed point is the shape's transform origin, so the shape resizes around it;
            // ReplaceInModel then writes the result over the element fetched just before.
            shapeElement.ApplyTransform(shapeTransformScale);
            shapeElement.ReplaceInModel(oldElement);
        }

        /// <summary>
        /// Async void is the form WPF event handlers take; awaiting keeps the work on the UI
        /// thread's context.
        /// </summary>
        private async void btnMatchScale_Click(object sender, RoutedEventArgs e)
        {
            await DoWorkMatchScale();
        }

        private void btnUpdateStations_Click(object sender, RoutedEventArgs e)
        {
            UpdatePost.UpdatePostWithStationsInDrawing();
        }

        private void btnUpdatePayItems_Click(object sender, RoutedEventArgs e)
        {
            UpdatePost.UpdatePayItemsInDrawing();
        }

        private void btnChangeAlignments_Click(object sender, RoutedEventArgs e)
        {
            // This handler and the two below only call InstallNewInstance on their tool classes,
            // with no error handling here.
            ChangeAlignmentTool.InstallNewInstance();
        }

        private void btnCopyAssembly_Click(object sender, RoutedEventArgs e)
        {
            CopyAssemblyTool.InstallNewInstance();
        }

        private void btnMoveReferenceAttachment_Click(object sender, RoutedEventArgs e)
        {
            MoveReferenceAttachmentTool.InstallNewInstance();
        }
    }
}
