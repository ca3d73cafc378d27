/*
 * Builds and maintains post and panel label cells in the active MicroStation model, and keeps post
 * labels in step with the posts they describe. A post label is rebuilt only when its stored pay
 * item numbers or border style no longer match. The rebuild deletes the old label, builds a new
 * cell, turns it with the active view, moves its snap origin onto the old label's origin, adds it
 * to the model and attaches it back to the post. Text is laid out with a named text style,
 * searched first in the active file and then in the standards libraries; user settings choose the
 * spacing, justification, levels, shapes and which lines appear. Several entry points make the
 * LabelItemType (and sometimes PostItemType) properties writable before editing and read-only
 * again afterwards, so those calls must bracket the work.
 */
namespace BraviLia
{
    using System;
    using System.Collections.Generic;
    using Bentley.DgnPlatformNET;
    using Bentley.DgnPlatformNET.Elements;
    using Bentley.GeometryNET;
    using Bentley.MstnPlatformNET;
    using Common;

    /// <summary>
    /// Provides utilities for interacting with text and cell labels in a Bentley MicroStation environment.
    /// </summary>
    public static class LabelUtility
    {
        /// <summary>
        /// Maps the three justification setting strings to top-aligned justifications. Any other
        /// string, including different casing, is not found here and falls back to the default in
        /// GetJustificationFromSettings.
        /// </summary>
        private static readonly Dictionary<string, TextElementJustification> JustificationsByDisplayString = new Dictionary<string, TextElementJustification>
        {
            { "Left", TextElementJustification.LeftTop },
            { "Center", TextElementJustification.CenterTop },
            { "Right", TextElementJustification.RightTop },
        };

        /// <summary>
        /// The numeric values are cast to uint and written to TextStyleProperty.Justification as
        /// they stand. The settings map only reaches LeftTop, CenterTop and RightTop, and
        /// CreateTextHardCoded uses LeftMiddle.
        /// </summary>
        private enum TextElementJustification
        {
            LeftTop = 0,
            LeftMiddle = 1,
            LeftBaseline = 2,
            LeftDescender = 16,
            CenterTop = 6,
            CenterMiddle = 7,
            CenterBaseline = 8,
            CenterDescender = 20,
            RightTop = 12,
            RightMiddle = 13,
            RightBaseline = 14,
            RightDescender = 24,
        }

        /// <summary>
        /// Removes unused label item types from the model.
        /// </summary>
        public static void DeleteUnusedLabels()
        {
            // The instance is used only to switch the label item properties to writable for the
            // loop below. The matching call after the loop switches them back to read-only.
            new LabelItemType().SetPropertiesIsReadOnly(false);

            // Query runs once, and each label returned is checked against its post. A label is
            // deleted when it records no element or when its post can no longer be found.
            foreach (LabelItemType labelItemType in LabelItemType.Query())
            {
                // The Element ID and state don't make sense, just delete it.
                if (labelItemType.ElementId == 0)
                {
                    labelItemType.DeleteFromModel();
                    continue;
                }

                // A nonzero ElementId whose post query returns null means the post is gone, so the
                // label is treated as orphaned.
                PostItemType postItemType = PostItemType.Query(labelItemType.ElementId);

                // The label item couldn't find the element it is attached to, just delete it.
                if (postItemType == null)
                {
                    labelItemType.DeleteFromModel();
                    continue;
                }
            }

            new LabelItemType().SetPropertiesIsReadOnly(true);

            // Refreshes the views so that deleted labels stop being drawn.
            Session.Instance.Keyin($"UPDATE VIEW EXTENDED");
        }

        /// <summary>
        /// Updates content labels by recreating them if they have changed.
        /// </summary>
        public static void UpdateContentLabels()
        {
            new LabelItemType().SetPropertiesIsReadOnly(false);

            // Unlike DeleteUnusedLabels, labels without a post are skipped here rather than
            // deleted. RecreateLabel decides for each remaining label whether it actually needs
            // rebuilding.
            foreach (LabelItemType labelItemType in LabelItemType.Query())
            {
                if (PostItemType.Query(labelItemType.ElementId) is PostItemType postItemType)
                {
                    RecreateLabel(labelItemType, postItemType);
                }
            }

            new LabelItemType().SetPropertiesIsReadOnly(true);

            Session.Instance.Keyin($"UPDATE VIEW EXTENDED");
        }

        /// <summary>
        /// Recreates a label for a specific post item type.
        /// </summary>
        /// <param name="itemType">The post item type to recreate the label for.</param>
        public static void RecreateLabel(PostItemType itemType)
        {
            // This overload also unlocks the PostItemType properties. It does not send the view
            // update keyin.
            new PostItemType().SetPropertiesIsReadOnly(false);
            new LabelItemType().SetPropertiesIsReadOnly(false);

            List<LabelItemType> labelItemTypes = LabelItemType.Query();
            // Every label whose stored ElementId equals the post element's id is passed on, so a
            // post with two labels gets both recreated.
            ElementId labeledElementId = itemType.Element.ElementId;

            foreach (LabelItemType labelItemType in labelItemTypes)
            {
                if (labelItemType.ElementId == labeledElementId)
                {
                    RecreateLabel(labelItemType, itemType);
                }
            }

            new PostItemType().SetPropertiesIsReadOnly(true);
            new LabelItemType().SetPropertiesIsReadOnly(true);
        }

        /// <summary>
        /// Order-sensitive comparison of the post's pay item numbers with those cached on the label
        /// cell. A different count returns true at once. For example, ["A","B"] against ["B","A"]
        /// differs at index 0 and returns true, while two empty lists return false.
        /// </summary>
        private static bool ContentChanged(LabelItemType labelItemType, PostItemType itemType)
        {
            var payItems = itemType.GetPayItemNumbers();
            var cellPayItems = labelItemType.CellPayItemNumbers;

            if (payItems.Count != cellPayItems.Count)
            {
                return true;
            }

            for (var i = 0; i < payItems.Count; i++)
            {
                if (!payItems[i].Equals(cellPayItems[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Recreates a label for a specific label item type and post item type.
        /// </summary>
        /// <param name="labelItemType">The label item type to recreate.</param>
        /// <param name="itemType">The post item type associated with the label.</param>
        public static void RecreateLabel(LabelItemType labelItemType, PostItemType itemType)
        {
            // The label is rebuilt when its pay items differ or its cell border style differs from
            // its border style property. Otherwise the existing cell is left untouched.
            if (ContentChanged(labelItemType, itemType) || labelItemType.CellBorderStyle != labelItemType.BorderStyle)
            {
                var cellName = labelItemType.CellName;
                // The origin is read before DeleteFromModel because it comes from the label
                // element that is about to be removed.
                DPoint3d origin = labelItemType.CellSnapOrigin;

                labelItemType.DeleteFromModel();

                // CreateLabelPost returns an orphan cell built around the origin. It is not in the
                // model until AddToModel below.
                var cellHeader = CreateLabelPost(itemType);
                // The rotation is applied before the snap origin is read, so the translation uses
                // the rotated snap point. Reversing these steps would leave the new label offset
                // from where the old one was.
                var transform = new DTransform3d(ActiveViewPortalRotation());
                cellHeader.ApplyTransform(new TransformInfo(transform));

                cellHeader.GetSnapOrigin(out var snapOrigin);

                // The vector runs from the new snap point to the old label's origin. For example,
                // a snap point of (2,3,0) and an old origin of (10,5,0) give a move of (8,2,0), so
                // the new snap point lands exactly where the old one was.
                var translationVector = new DVector3d(snapOrigin, origin);

                var applyTranslation = new TransformInfo(DTransform3d.FromTranslation(translationVector));
                cellHeader.ApplyTransform(applyTranslation);

                cellHeader.AddToModel();

                // The new cell is wrapped and linked back to the post by its element id. The pay
                // item setting is passed as the string form of a bool ("True" or "False").
                LabelItemType tempLabelItemType = new LabelItemType(cellHeader);
                tempLabelItemType.Attach(itemType.Element.ElementId.ToString(), BraviLia.Properties.Settings.Default.userLabelPostPayItem.ToString(), "POST");
            }
        }

        /// <summary>
        /// Builds each string at (0,0,0) with CreateText and grows one range until it covers them
        /// all. The first string sets the range and each later string extends it by its low and
        /// high corners.
        /// </summary>
        private static DRange3d GetMaximumTextRange(List<string> strings)
        {
            Optional<DRange3d> range = Optional<DRange3d>.Empty();

            var userOrigin = new DPoint3d();
            foreach (var text in strings)
            {
                var textHandler = CreateText(text, userOrigin);
                textHandler.CalcElementRange(out var textRange);

                if (range.HasValue)
                {
                    range.Value.Extend(textRange.Low);
                    range.Value.Extend(textRange.High);
                }
                else
                {
                    range.Set(textRange);
                }
            }

            return range.Value;
        }

        private static DRange3d GetTextRange(string payItemNumber)
        {
            var userOrigin = new DPoint3d();
            CreateText(payItemNumber, userOrigin).CalcElementRange(out var range);
            return range;
        }

        /// <summary>
        /// Used for both the panel and the post justification settings. An unrecognised string
        /// yields the default, which is LeftTop unless the caller passes another value.
        /// </summary>
        private static TextElementJustification GetJustificationFromSettings(string setting, TextElementJustification defaultValue = TextElementJustification.LeftTop)
        {
            if (JustificationsByDisplayString.TryGetValue(setting, out var value))
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Creates a label panel with the specified panel item type.
        /// </summary>
        /// <param name="panelItemType">The panel item type.</param>
        /// <returns>The created cell header element.</returns>
        public static CellHeaderElement CreateLabelPanel(PanelItemType panelItemType)
        {
            List<Element> cellElements = new List<Element>();

            // When the named style is not found in the file or in the standards libraries, a
            // default style is used instead, as CreateText does.
            DgnTextStyle dgnTextStyle = GetDgnTextStyle(BraviLia.Properties.Settings.Default.userLabelTextStyle) ?? new DgnTextStyle(string.Empty, Session.Instance.GetActiveDgnFile());
            // Height is divided by UorPerMaster and multiplied by the annotation scale to give the
            // scaled text height. For example, a height of 2000, a UorPerMaster of 1000 and a
            // scale of 10 give 20. A panel spacing setting of 5 then becomes a LineSpacing of 5 /
            // 20 = 0.25.
            dgnTextStyle.GetProperty(TextStyleProperty.Height, out var height);

            var uorPerMaster = UorPerMaster();

            double userHeight = (height / uorPerMaster) * AnnotationScaleFactor();
            dgnTextStyle.SetProperty(TextStyleProperty.LineSpacing, BraviLia.Properties.Settings.Default.userLabelPanelSpacing / userHeight);

            // Panels read their own justification setting, while post labels read
            // userLabelPostJustification.
            dgnTextStyle.SetProperty(TextStyleProperty.Justification, (uint)GetJustificationFromSettings(BraviLia.Properties.Settings.Default.userLabelPanelJustification));

            var labelStrings = new List<string>();
            On.True(
                (() => BraviLia.Properties.Settings.Default.userLabelPanelName, () => labelStrings.Add(panelItemType.PanelName)),
                (() => BraviLia.Properties.Settings.Default.userLabelPanelSize, () => labelStrings.Add(panelItemType.PanelSize)),
                (() => BraviLia.Properties.Settings.Default.userLabelPanelState, () => labelStrings.Add(panelItemType.State)));

            // Assemblies are defined as having the structure of "Panel Only"
            if (Common.ElementUtility.FindAssemblyByName(panelItemType.AssemblyName).Structure.Equals("Panel Only"))
            {
                // Pay item and station lines are added only for assemblies whose structure is
                // exactly "Panel Only". Unlike post labels, an empty station is not replaced with
                // "N/A".
                On.True(
                    (() => BraviLia.Properties.Settings.Default.userLabelPanelOnlyPayItem, () => labelStrings.Add(panelItemType.PayItemNumber)),
                    (() => BraviLia.Properties.Settings.Default.userLabelPanelOnlyStation, () => labelStrings.Add($"STA. {panelItemType.PanelStation}")));
            }

            // The oval is drawn only when shapes are enabled and at least one line exists. It is
            // measured with CreateText at the origin, using the named style with its line spacing
            // set to zero or the hard-coded fallback, not the style prepared above.
            if (BraviLia.Properties.Settings.Default.userAddLabelShapes && labelStrings.Count > 0)
            {
                // Use the range of the first string only, considering it will be the widest.
                DRange3d maximumTextRange = GetMaximumTextRange(new List<string> { labelStrings[0] });

                cellElements.Add(CreateOval(maximumTextRange));
            }

            TextBlock textBlock = new TextBlock(dgnTextStyle, Session.Instance.GetActiveDgnModel());

            // Create new lines for each string.
            foreach (var s in labelStrings)
            {
                // A line break follows every string, including the last one.
                textBlock.AppendText(s);
                textBlock.AppendLineBreak();
            }

            TextHandlerBase textHandlerBase = TextHandlerBase.CreateElement(null, textBlock);
            ElementUtility.SetSymbologyByLevel(textHandlerBase, BraviLia.Properties.Settings.Default.userLabelPanelLayer);
            cellElements.Add(textHandlerBase);

            // The oval, when present, comes before the text in the children of the "PanelLabel"
            // cell.
            return CreateCell("PanelLabel", cellElements);
        }

        /// <summary>
        /// Gives each line its own text element, stacked downward in the dictionary's enumeration
        /// order. The first line sits at y = 0, and each later line moves down by the previous
        /// line's height × 1.5 × lineSpacing. For example, a height of 2 and a lineSpacing of 0.25
        /// step each line down by 0.75. Only lines whose key contains "payitem" get a rectangle.
        /// </summary>
        private static List<Element> BuildPostLabelLinesWithBoxes(Dictionary<string, string> lines, DgnTextStyle dgnTextStyle)
        {
            List<Element> results = new List<Element>();

            double baseLineOffset = 0;
            var ranges = new Dictionary<string, DRange3d>();
            foreach (var kvp in lines)
            {
                dgnTextStyle.GetProperty(TextStyleProperty.Height, out var height);

                var uorPerMaster = UorPerMaster();

                double userHeight = (height / uorPerMaster) * AnnotationScaleFactor();
                // Uses the same formula as CreateLabelPost, so lineSpacing here matches the
                // LineSpacing already set on the style.
                double lineSpacing = BraviLia.Properties.Settings.Default.userLabelPostSpacing / userHeight;

                TextBlock textBlock = new TextBlock(dgnTextStyle, Session.Instance.GetActiveDgnModel());
                textBlock.AppendText(kvp.Value);

                TextHandlerBase textHandlerBase = TextHandlerBase.CreateElement(null, textBlock);
                ElementUtility.SetSymbologyByLevel(textHandlerBase, BraviLia.Properties.Settings.Default.userLabelPostLayer);

                // The translation is applied before the range is measured, so each stored range,
                // and the rectangle built from it, sits at the line's final position.
                textHandlerBase.ApplyTransform(new TransformInfo(DTransform3d.FromTranslation(0, baseLineOffset, 0)));

                textHandlerBase.CalcElementRange(out var range);
                ranges.Add(kvp.Key, range);
                baseLineOffset -= (range.YSize * 1.5 * lineSpacing);

                results.Add(textHandlerBase);
            }

            foreach (var kvp in ranges)
            {
                if (!kvp.Key.Contains("payitem"))
                {
                    continue;
                }

                results.Add(CreateRectangle(kvp.Value));
            }

            return results;
        }

        /// <summary>
        /// Puts all lines into one multi-line text element with no shapes. The gaps between lines
        /// come from the LineSpacing that CreateLabelPost sets on the style.
        /// </summary>
        private static Element BuildPostLabelLinesWithoutBoxes(Dictionary<string, string> lines, DgnTextStyle dgnTextStyle)
        {
            TextBlock textBlock = new TextBlock(dgnTextStyle, Session.Instance.GetActiveDgnModel());

            // Create new lines for each string.
            foreach (var s in lines)
            {
                textBlock.AppendText(s.Value);
                textBlock.AppendLineBreak();
            }

            TextHandlerBase textHandlerBase = TextHandlerBase.CreateElement(null, textBlock);
            ElementUtility.SetSymbologyByLevel(textHandlerBase, BraviLia.Properties.Settings.Default.userLabelPostLayer);

            return textHandlerBase;
        }

        private static string CreatePostStationString(PostItemType postItemType)
        {
            // A null or empty station gives "STA. N/A", so the line still appears.
            var station = string.IsNullOrEmpty(postItemType.Station) ? "N/A" : postItemType.Station;
            return $"STA. {station}";
        }

        private static string CreatePostStateString(PostItemType postItemType)
        {
            return string.IsNullOrEmpty(postItemType.State) ? "N/A" : postItemType.State;
        }

        /// <summary>
        /// Creates a label post with the specified post item type.
        /// </summary>
        /// <param name="postItemType">The post item type.</param>
        /// <returns>The created cell header element.</returns>
        public static CellHeaderElement CreateLabelPost(PostItemType postItemType)
        {
            List<Element> cellElements = new List<Element>();

            // When the named style is not found in the file or in the standards libraries, a
            // default style is used instead, as CreateText does.
            DgnTextStyle dgnTextStyle = GetDgnTextStyle(BraviLia.Properties.Settings.Default.userLabelTextStyle) ?? new DgnTextStyle(string.Empty, Session.Instance.GetActiveDgnFile());
            dgnTextStyle.GetProperty(TextStyleProperty.Height, out var height);

            var uorPerMaster = UorPerMaster();

            double userHeight = (height / uorPerMaster) * AnnotationScaleFactor();
            double lineSpacing = BraviLia.Properties.Settings.Default.userLabelPostSpacing / userHeight;

            dgnTextStyle.SetProperty(TextStyleProperty.LineSpacing, lineSpacing);
            dgnTextStyle.SetProperty(TextStyleProperty.Justification, (uint)GetJustificationFromSettings(BraviLia.Properties.Settings.Default.userLabelPostJustification));

            // The overline is enabled only when both pay items and label shapes are on, which is
            // also the only case in which pay item lines get rectangles.
            if (BraviLia.Properties.Settings.Default.userLabelPostPayItem && BraviLia.Properties.Settings.Default.userAddLabelShapes)
            {
                dgnTextStyle.SetProperty(TextStyleProperty.OverlineEnabled, true);
            }

            TextBlock textBlock = new TextBlock(dgnTextStyle, Session.Instance.GetActiveDgnModel());
            var lines = new Dictionary<string, string>();

            // Add pay item labels, one line each.
            if (BraviLia.Properties.Settings.Default.userLabelPostPayItem)
            {
                // PayItemNumber, when not empty, is placed ahead of the other numbers. For
                // example, PayItemNumber "X" with others ["Y"] gives the keys payitem0 = X and
                // payitem1 = Y.
                var payItemNumbers = postItemType.GetPayItemNumbers();

                if (!string.IsNullOrEmpty(postItemType.PayItemNumber))
                {
                    payItemNumbers.Insert(0, postItemType.PayItemNumber);
                }

                // Just add something so the line will still appear that it contains a pay item.
                if (payItemNumbers.Count == 0)
                {
                    payItemNumbers.Add("N/A");
                }

                var payItemNumberOffset = 0;
                foreach (var number in payItemNumbers)
                {
                    lines.Add($"payitem{payItemNumberOffset}", number);

                    payItemNumberOffset++;
                }
            }

            On.True(
                (() => BraviLia.Properties.Settings.Default.userLabelPostStation, () => lines.Add("station", CreatePostStationString(postItemType))),
                (() => BraviLia.Properties.Settings.Default.userLabelPostState, () => lines.Add("state", CreatePostStateString(postItemType))));

            // With shapes on, the cell holds one text element per line plus the rectangles. With
            // shapes off, it holds a single text element.
            if (BraviLia.Properties.Settings.Default.userAddLabelShapes)
            {
                cellElements.AddRange(BuildPostLabelLinesWithBoxes(lines, dgnTextStyle));
            }
            else
            {
                cellElements.Add(BuildPostLabelLinesWithoutBoxes(lines, dgnTextStyle));
            }

            return CreateCell("PostLabel", cellElements);
        }

        /// <summary>
        /// Gets the annotation scale factor of the active DGN model.
        /// </summary>
        /// <returns>The annotation scale factor.</returns>
        public static double AnnotationScaleFactor()
        {
            return Session.Instance.GetActiveDgnModel().GetModelInfo().AnnotationScaleFactor;
        }

        /// <summary>
        /// Gets the rotation matrix of the active viewport.
        /// </summary>
        /// <returns>The rotation matrix of the active viewport.</returns>
        public static DMatrix3d ActiveViewPortalRotation()
        {
            // When the view is turned only about Z, the result is a Z rotation by the negated view
            // angle. For example, a view angle of 30° gives a rotation of -30°. Any other view
            // rotation is returned unchanged.
            DMatrix3d rotationMatrix = Session.GetActiveViewport().GetRotation();

            if (rotationMatrix.IsXYRotation(out Angle rotationAngle))
            {
                return DMatrix3d.Rotation(2, Angle.FromRadians(-rotationAngle.Radians));
            }

            return rotationMatrix;
        }

        /// <summary>
        /// The cell is created as an orphan in the active model. The caller must add it to the
        /// model itself.
        /// </summary>
        private static CellHeaderElement CreateCell(string cellName, IList<Element> children)
        {
            return CellHeaderElement.CreateOrphanCellElement(Session.Instance.GetActiveDgnModel(), cellName, children);
        }

        /// <summary>
        /// Expects the corners in the order low, (high X, low Y), high, (low X, high Y). It draws
        /// the bottom line, a half-circle on the right side, the top line and a half-circle on the
        /// left side. For example, a range from (0,0) to (10,2) gives arcs of radius 1 centred at
        /// (10,1) and (0,1), so the oval spans x from -1 to 11. It returns null if any component or
        /// the completion step fails.
        /// </summary>
        private static ComplexShapeElement CreateOval(DPoint3d[] points)
        {
            DgnModel model = Session.Instance.GetActiveDgnModel();

            var complexShape = new ComplexShapeElement(Session.Instance.GetActiveDgnModel(), null);

            // Line 3, 4
            if (complexShape.AddComponentElement(new LineElement(model, null, new DSegment3d(points[0], points[1]))) != BentleyStatus.Success)
            {
                return null;
            }

            // Arc 1
            double radius = new DSegment3d(points[1], points[2]).Length * 0.5;
            DPoint3d middle = DPoint3d.Multiply(DPoint3d.Add(points[1], points[2]), 0.5);
            // Starts at -π/2 and sweeps π, tracing the right side from the bottom line's end up to
            // the top line's start.
            if (complexShape.AddComponentElement(new ArcElement(model, null, middle, radius, radius, 0, -Math.PI / 2, Math.PI)) != BentleyStatus.Success)
            {
                return null;
            }

            // Line 1, 2
            if (complexShape.AddComponentElement(new LineElement(model, null, new DSegment3d(points[2], points[3]))) != BentleyStatus.Success)
            {
                return null;
            }

            // Arc 2
            radius = new DSegment3d(points[0], points[3]).Length * 0.5;
            middle = DPoint3d.Multiply(DPoint3d.Add(points[0], points[3]), 0.5);
            // Starts at π/2 and sweeps π, closing the loop down the left side back to points[0].
            if (complexShape.AddComponentElement(new ArcElement(model, null, middle, radius, radius, 0, Math.PI / 2, Math.PI)) != BentleyStatus.Success)
            {
                return null;
            }

            if (complexShape.AddComponentComplete() != BentleyStatus.Success)
            {
                return null;
            }

            // Ovals are drawn on the panel layer, because they are only used for panel labels.
            ElementUtility.SetSymbologyByLevel(complexShape, BraviLia.Properties.Settings.Default.userLabelPanelLayer);
            return complexShape;
        }

        /// <summary>
        /// Pads the text range by half its height on the left and right, then closes the outline
        /// with a fifth point equal to the first. For example, a range from (0,0) to (10,2) gives
        /// corners (-1,0), (11,0), (11,2) and (-1,2). The rectangle is drawn on the post layer.
        /// </summary>
        private static ShapeElement CreateRectangle(DRange3d range)
        {
            DPoint3d[] points = new DPoint3d[5];
            DPoint3d low = range.Low;
            DPoint3d high = range.High;

            // Create an extension for the range based on the height of the text.
            double extension = range.YSize / 2.0;
            low.X -= extension;
            high.X += extension;

            points[0] = points[1] = points[3] = points[4] = low;
            points[2] = high;

            points[1].X = high.X;
            points[3].Y = high.Y;

            // Create shape element.
            var shape = new ShapeElement(Session.Instance.GetActiveDgnModel(), null, points);
            ElementUtility.SetSymbologyByLevel(shape, BraviLia.Properties.Settings.Default.userLabelPostLayer);
            return shape;
        }

        /// <summary>
        /// Orders the range corners as the point overload expects. Unlike CreateRectangle, it adds
        /// no padding; the arcs themselves reach half the height beyond the range.
        /// </summary>
        private static ComplexShapeElement CreateOval(DRange3d range)
        {
            DPoint3d[] points = new DPoint3d[4];
            points[3] = points[1] = points[0] = range.Low;
            points[2] = range.High;
            points[1].X = range.High.X;
            points[3].Y = range.High.Y;

            return CreateOval(points);
        }

        /// <summary>
        /// Searches the active file first, then every standards library, using a case-sensitive
        /// match on the style name. It returns null when no style matches, and callers then fall
        /// back to a default style.
        /// </summary>
        private static DgnTextStyle GetDgnTextStyle(string name)
        {
            var dgnFile = Session.Instance.GetActiveDgnFile();

            var localTextStyle = DgnTextStyle.GetByName(name, dgnFile);
            if (localTextStyle != null)
            {
                return localTextStyle;
            }

            var dgnLibs = new DgnLibIterator(DgnLibSelector.Standards);
            foreach (var dgnLib in dgnLibs)
            {
                foreach (var textStyle in dgnLib.GetTextStyles())
                {
                    if (string.Equals(name, textStyle.Name))
                    {
                        return textStyle;
                    }
                }
            }

            return null;
        }

        private static TextHandlerBase CreateText(string text, DPoint3d userOrigin)
        {
            // Falls back to CreateTextHardCoded when the configured style is found nowhere.
            var style = GetDgnTextStyle(BraviLia.Properties.Settings.Default.userLabelTextStyle);

            if (style == null)
            {
                return CreateTextHardCoded(text, userOrigin);
            }

            // Prevent Sideffects from setting line spacing
            style.SetProperty(TextStyleProperty.LineSpacing, 0.0);

            TextBlock textBlock = new TextBlock(style, Session.Instance.GetActiveDgnModel());
            // Callers pass a zeroed point, so ranges measured from this text are relative to the
            // origin.
            textBlock.SetUserOrigin(userOrigin);

            textBlock.AppendText(text);

            return TextHandlerBase.CreateElement(null, textBlock);
        }

        /// <summary>
        /// Builds text with a default style, LeftMiddle justification, and a font size of the style
        /// height multiplied by UorPerMaster in both width and height.
        /// </summary>
        private static TextHandlerBase CreateTextHardCoded(string text, DPoint3d userOrigin)
        {
            DgnTextStyle textStyle = new DgnTextStyle(string.Empty, Session.Instance.GetActiveDgnFile());
            textStyle.SetProperty(TextStyleProperty.Justification, (uint)TextElementJustification.LeftMiddle);

            TextBlock textBlock = new TextBlock(textStyle, Session.Instance.GetActiveDgnModel());

            // set fonts height/width
            RunProperties runProperties = textBlock.GetRunPropertiesForAdd();

            textStyle.GetProperty(TextStyleProperty.Height, out var height);

            // Size, Width, and Height member
            DPoint2d runSizes = new DPoint2d(height, height);

            runSizes.ScaleInPlace(UorPerMaster());
            runProperties.FontSize = runSizes;

            textBlock.SetUserOrigin(userOrigin);

            textBlock.AppendText(text);

            // create text element
            return TextHandlerBase.CreateElement(null, textBlock);
        }

        /// <summary>
        /// Gets the unit of resolution per master unit in the active DGN model.
        /// </summary>
        /// <returns>The unit of resolution per master unit.</returns>
        public static double UorPerMaster()
        {
            return Session.Instance.GetActiveDgnModel().GetModelInfo().UorPerMaster;
        }

        /// <summary>
        /// Retrieves a list of post labels from the current DGN model.
        /// </summary>
        /// <returns>A list of post labels.</returns>
        public static List<LabelItemType> GetPostLabels()
        {
            // Scans the graphic elements of the active model returned by SignsApp. It keeps only
            // label elements whose wrapper is valid and marked as a post label.
            List<LabelItemType> result = new List<LabelItemType>();

            DgnModel activeDgnModel = SignsApp.GetActiveDgnModel();
            IEnumerable<Element> elements = activeDgnModel.GetGraphicElements();
            foreach (Element element in elements)
            {
                if (SignsItemTypeLibrary.IsLabelElement(element))
                {
                    LabelItemType labelItemType = new LabelItemType(element);
                    if (!labelItemType.IsValid || !labelItemType.IsPostLabel)
                    {
                        continue;
                    }

                    result.Add(labelItemType);
                }
            }

            return result;
        }

        /// <summary>
        /// Recreates all the post labels in the current DGN model.
        /// </summary>
        public static void RecreatePostLabels()
        {
            // Unlike UpdateContentLabels, this neither toggles the read-only flags nor sends the
            // view update keyin. It looks posts up through IdAsElementId rather than ElementId.
            List<LabelItemType> postLabels = GetPostLabels();
            foreach (LabelItemType labelItemType in postLabels)
            {
                PostItemType itemType = PostItemType.Query(labelItemType.IdAsElementId);
                if (itemType != null)
                {
                    RecreateLabel(labelItemType, itemType);
                }
            }
        }

        /// <summary>
        /// Recreates a specific post label.
        /// </summary>
        /// <param name="labelItemType">The label item type of the post label to recreate.</param>
        public static void RecreatePostLabels(LabelItemType labelItemType)
        {
            // Returns without changes when the label's post cannot be found.
            PostItemType itemType = PostItemType.Query(labelItemType.IdAsElementId);
            if (itemType == null)
            {
                return;
            }

            RecreateLabel(labelItemType, itemType);
        }

        /// <summary>
        /// Recreates all post labels associated with the specified post item type.
        /// </summary>
        /// <param name="itemType">The post item type.</param>
        public static void RecreatePostLabels(PostItemType itemType)
        {
            List<LabelItemType> postLabels = GetPostLabels();
            foreach (LabelItemType labelItemType in postLabels)
            {
                // Matches by comparing the label's string Id with the post's element id as a
                // string. It stops after the first match, so at most one label is recreated,
                // whereas RecreateLabel(PostItemType) recreates every match.
                if (labelItemType.Id != itemType.ElementId.ToString())
                {
                    continue;
                }

                RecreateLabel(labelItemType, itemType);
                break;
            }
        }
    }
}
