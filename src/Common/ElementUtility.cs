/*
 * Static helpers that bridge MicroStation's managed DgnPlatform element API and its COM interop
 * API, converting between the two by element ID and searching the active model first and then its
 * reference attachments. Other helpers set level and symbology, highlight or unselect elements,
 * copy an element with a transform and graphic group, and draw temporary dynamics. Instance ids
 * are built and parsed as either a bare ID or the four-part "file:model:logical:id" form. On top
 * of these, sign routines walk item-typed elements (assemblies, panels, posts, labels, shapes and
 * connectors) to collect an assembly's related elements. When given a transform, they copy the
 * whole group and repoint labels, shapes and connectors at the new IDs.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraviLia;
using Element = Bentley.DgnPlatformNET.Elements.Element;
using TextNodeElement = Bentley.DgnPlatformNET.Elements.TextNodeElement;
using TextElement = Bentley.DgnPlatformNET.Elements.TextElement;
using LineElement = Bentley.DgnPlatformNET.Elements.LineElement;
using CellElement = Bentley.Interop.MicroStationDGN.CellElement;
using Point3d = Bentley.Interop.MicroStationDGN.Point3d;

namespace Common
{
    /// <summary>
    /// Every member is static and the class keeps no fields, so each lookup reads the active model
    /// or the COM active model reference at the moment it is called.
    /// </summary>
    public static class ElementUtility
    {
        /// <summary>
        /// Applies a level by name through an ElementPropertiesSetter and logs every failure
        /// instead of throwing. A null element logs and returns at once. A blank or whitespace name
        /// is logged and replaced by the name of the level that the active design file finds by
        /// number 0.
        /// </summary>
        public static void SetLevel(Element element, string levelName)
        {
            try
            {
                if (element is null)
                {
                    LogUtility.Log("Function SetLevel: Level Name could not be set element is null. levelName = " + levelName);
                    return;
                }
                if (string.IsNullOrWhiteSpace(levelName))
                {
                    LogUtility.Log("Function SetLevel:Level Name could not be set.");
                    levelName = Utilities.ComApp.ActiveModelReference.DesignFile.Levels.FindByNumber(0).Name;
                }
                LevelId lvlId = LevelUtility.GetLevelByName(levelName);
                ElementPropertiesSetter propertiesSetter = new ElementPropertiesSetter();
                // The code treats a LevelId of -1 from LevelUtility.GetLevelByName as "not found".
                // In that case Apply is never called, so the element keeps its current level and
                // only a log entry records the miss.
                if (lvlId != (LevelId)(-1))
                {
                    propertiesSetter.SetLevel(lvlId);
                    // The setter only holds the staged level; Apply is the step that writes it to
                    // the element.
                    propertiesSetter.Apply(element);
                }
                else
                    LogUtility.Log("Function SetLevel: Level Name " + levelName + " could not be set. levelId == -1");
            }
            catch (Exception ex)
            {
                // Any exception, including one from the level lookup or the fallback, is logged
                // and swallowed, so callers always continue.
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Has no null check and no try block, so exceptions reach the caller. An unknown level
        /// name skips only the level change. Weight, color and line style are still switched to
        /// ByLevel, so the element then follows whatever level it already had.
        /// </summary>
        public static void SetSymbologyByLevel(Element element, string levelName)
        {
            LevelId lvlId = LevelUtility.GetLevelByName(levelName);
            ElementPropertiesSetter propertiesSetter = new ElementPropertiesSetter();
            if (lvlId != (LevelId)(-1))
            {
                propertiesSetter.SetLevel(lvlId);
            }
            propertiesSetter.SetWeight(SymbologyValue.WeightByLevel);
            propertiesSetter.SetColor(SymbologyValue.ColorByLevel);
            propertiesSetter.SetLinestyle((int)SymbologyValue.StyleByLevel, null);
            propertiesSetter.Apply(element);
        }

        /// <summary>
        /// Sets the explicit color index co and weight wt in one Apply, leaving level and line
        /// style as they are. Both values are passed through without any range check.
        /// </summary>
        public static void SetSymbologyByAttribute(Element element, uint co, uint wt)
        {
            ElementPropertiesSetter propertiesSetter = new ElementPropertiesSetter();
            propertiesSetter.SetWeight(wt);
            propertiesSetter.SetColor(co);
            propertiesSetter.Apply(element);
        }

        /// <summary>
        /// Puts the single element into a displayable agenda only to call Hilite on it. The using
        /// block disposes the agenda before the method returns.
        /// </summary>
        internal static void HighlightElement(Element element)
        {
            using (var elementList = new ElementAgendaDisplayable())
            {
                elementList.Insert(element, true);
                elementList.Hilite();
            }
        }

        /// <summary>
        /// Gathers every graphic element of the active model into one agenda and clears the
        /// highlight on all of them in one call. Elements that live only in attachments are not
        /// part of the collection. Errors are logged, not thrown.
        /// </summary>
        public static void RemoveAllHighlightsFromDrawing()
        {
            try
            {
                ModelElementsCollection elementCollection = Session.Instance.GetActiveDgnModel().GetGraphicElements();
                using (ElementAgendaDisplayable elementList = new ElementAgendaDisplayable())
                {
                    foreach (var ele in elementCollection)
                        elementList.Insert(ele, true);
                    elementList.ClearHilite();
                }
            }
            catch(Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Clears the selection through the COM active model reference.
        /// </summary>
        public static void UnselectAllElements()
        {
            Utilities.ComApp.ActiveModelReference.UnselectAllElements();
        }

        /// <summary>
        /// Copies an element into the active model, moves it, stores it, then tags it with a
        /// graphic group. It returns null when any step throws, and the exception is logged. The
        /// order matters: SetGraphicGroupNumber finds the element by its ID through interop, so it
        /// can only run after AddToModel has written the copy.
        /// </summary>
        public static Element CopyElement(Element element, TransformInfo transform, uint graphicGroupNumber)
        {
            Element copyOfElement = null;
            try
            {
                using (ElementCopyContext copyContext = new ElementCopyContext(Session.Instance.GetActiveDgnModel()))
                {
                    // With WriteElements off, DoCopy hands back an unwritten copy, so the
                    // transform is applied before the single write done by AddToModel.
                    copyContext.WriteElements = false;
                    copyContext.PreserveElementIds = true;
                    copyOfElement = copyContext.DoCopy(element);
                    copyOfElement.ApplyTransform(transform);
                    copyOfElement.AddToModel();
                    SetGraphicGroupNumber(copyOfElement, graphicGroupNumber);
                    // Read again, so the copy handed on carries the group set through interop.
                    copyOfElement = FindElementById((long)copyOfElement.ElementId);
                }
            }
            catch(Exception ex)
            {
                LogUtility.LogEx(ex);
            }
            // Still null here if the copy context or any later step threw.
            return copyOfElement;
        }

        /// <summary>
        /// Returns the midpoint of the element's range in X and Y only; Z stays at the 0 of the new
        /// Point3d. Each end is halved before the two halves are added. For example, Low.X 10 and
        /// High.X 30 give 5 + 15 = 20. The ID must resolve to an element through GetElementByID64.
        /// </summary>
        public static Point3d GetCentroid(long id)
        {
            Point3d centroidPoint;
            centroidPoint = new Point3d();

            //Once you have the element...
            Bentley.Interop.MicroStationDGN.Element dgnElem = GetElementByID64(id);

            centroidPoint.X = (dgnElem.Range.High.X / 2) + (dgnElem.Range.Low.X / 2);
            centroidPoint.Y = (dgnElem.Range.High.Y / 2) + (dgnElem.Range.Low.Y / 2);
            return centroidPoint;
        }

        /// <summary>
        /// A result of 0 means either that no element with this ID was found in the active model or
        /// its attachments, or that the element really is in group 0.
        /// </summary>
        public static uint GetGraphicGroupNumber(long id)
        {
            Element element = FindElementById(id);
            if (element == null)
                return 0;
            return GetGraphicGroupNumber(element);
        }

        /// <summary>
        /// Reads the graphic group number from the managed element's properties without going
        /// through interop.
        /// </summary>
        public static uint GetGraphicGroupNumber(Element element)
        {
            ElementPropertiesGetter propertiesGetter = new ElementPropertiesGetter(element);
            return propertiesGetter.GraphicGroup;
        }

        /// <summary>
        /// Writes the group through the COM element, which must already be in the model to be found
        /// by its ID. The uint is cast to int and Rewrite stores the change. The managed element
        /// passed in is not updated, which is why CopyElement reads the copy again by ID.
        /// </summary>
        public static void SetGraphicGroupNumber(Element element, uint graphicGroupNumber)
        {
            Bentley.Interop.MicroStationDGN.Element interopElement = GetElementByID64((long)element.ElementId);
            interopElement.GraphicGroup = (int)graphicGroupNumber;
            interopElement.Rewrite();
        }

        /// <summary>
        /// Renames a cell found by ID in the active model reference only; attachments are not
        /// searched. An element that is not a cell is left unchanged. Rewrite stores the new name.
        /// </summary>
        public static void ChangeCellName(Element element, string name)
        {
            Bentley.Interop.MicroStationDGN.Element interopElement = Utilities.ComApp.ActiveModelReference.GetElementByID64((long)element.ElementId);
            if (interopElement.IsCellElement())
            {
                var ce = interopElement.AsCellElement();
                ce.Name = name;
                ce.Rewrite();
            }
        }

        /// <summary>
        /// Maps a COM element to a managed one by ID, choosing the model by comparing design file
        /// full names. A match with the active design file searches the active model; otherwise the
        /// first attachment whose file name equals it is searched. Returns null when no file
        /// matches. string.Equals is ordinal and case-sensitive, so the names must match exactly.
        /// </summary>
        public static Element GetElement(Bentley.Interop.MicroStationDGN.Element dgnElement)
        {
            string designFileName = dgnElement.ModelReference.DesignFile.FullName;
            string activeDesignFileName = Utilities.ComApp.ActiveDesignFile.FullName;
            long id = dgnElement.ID64;
            ElementId elementId = new ElementId(ref id);

            if(string.Equals(designFileName, activeDesignFileName))
            {
                return Session.Instance.GetActiveDgnModel().FindElementById(elementId);
            }
            else
            {
                foreach (DgnAttachment attachment in Session.Instance.GetActiveDgnModel().GetDgnAttachments())
                {
                    if(string.Equals(designFileName, attachment.GetDgnFile().GetFileName()))
                    {
                        return attachment.GetDgnModel().FindElementById(elementId);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches by ID alone, without regard to which file the COM element came from. The active
        /// model is tried first, then each attachment in order. An ID that exists in more than one
        /// model therefore resolves to the first model searched.
        /// </summary>
        internal static Element FindElement(Bentley.Interop.MicroStationDGN.Element element)
        {
            long id = element.ID64;
            ElementId elementId = new ElementId(ref id);
            Element ele = Session.Instance.GetActiveDgnModel().FindElementById(elementId);
            if (ele != null)
                return ele;
            if(ele==null)
            {
                foreach(DgnAttachment attachment in Session.Instance.GetActiveDgnModel().GetDgnAttachments())
                {
                    ele = attachment.GetDgnModel().FindElementById(elementId);
                    if (ele != null)
                        return ele;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the design file name that the COM object reports as Name, not FullName.
        /// </summary>
        internal static string GetFileNameForElement(Bentley.Interop.MicroStationDGN.Element element)
        {
            return element.ModelReference.DesignFile.Name;
        }

        /// <summary>
        /// The reverse of GetElement for COM elements. When the element's file name equals the
        /// active design file's FullName, the active model reference is searched. Otherwise the
        /// first COM attachment with that FullName is searched, and null is returned when none
        /// matches.
        /// </summary>
        public static Bentley.Interop.MicroStationDGN.Element GetElement(Element element)
        {
            string fileName = element.DgnModelRef.GetDgnFile().GetFileName();
            if (string.Equals(Utilities.ComApp.ActiveDesignFile.FullName, fileName))
                return Utilities.ComApp.ActiveModelReference.GetElementByID64((long)element.ElementId);
            foreach (Bentley.Interop.MicroStationDGN.Attachment attachment in Utilities.ComApp.ActiveModelReference.Attachments)
            {
                if (string.Equals(attachment.DesignFile.FullName, fileName))
                    return attachment.GetElementByID64((long)element.ElementId);
            }
            return null;
        }

        /// <summary>
        /// An ID of 0 returns null at once. The active model reference is tried first, and
        /// attachments are searched only if that lookup throws. Each attachment has its own try, so
        /// one that throws is skipped, and the loop stops at the first non-null element. If the
        /// active lookup returns without throwing, its result is returned as it is.
        /// </summary>
        public static Bentley.Interop.MicroStationDGN.Element GetElementByID64(long id)
        {
            if (id == 0)
                return null;
            ElementId elementId = new ElementId(ref id);
            Bentley.Interop.MicroStationDGN.Element element = null;
            try
            {
                element = Utilities.ComApp.ActiveModelReference.GetElementByID64((long)elementId);
            }
            catch
            {
                foreach (Bentley.Interop.MicroStationDGN.Attachment attachment in Utilities.ComApp.ActiveModelReference.Attachments)
                {
                    try
                    {
                        element = attachment.GetElementByID64((long)elementId);
                        if (element != null)
                        {
                            break;
                        }
                    }
                    catch
                    { }
                }
            }
            return element;
        }

        /// <summary>
        /// Same search order as FindElement but takes a raw long. There is no shortcut for 0, and
        /// it returns null when no model has the ID.
        /// </summary>
        public static Element FindElementById(long id)
        {
            Element element = null;
            ElementId elementId = new ElementId(ref id);
            element = Session.Instance.GetActiveDgnModel().FindElementById(elementId);
            if(element==null)
            {
                foreach(DgnAttachment attachment in Session.Instance.GetActiveDgnModel().GetDgnAttachments())
                {
                    element = attachment.GetDgnModel().FindElementById(elementId);
                    if (element != null)
                        break;
                }
            }
            return element;
        }

        /// <summary>
        /// Copies model.GetElements() into a new list, which can then be walked or kept apart from
        /// the model's own collection.
        /// </summary>
        public static List<Element> GetElementsFromModel(DgnModel model)
        {
            List<Element> elements = new List<Element>();
            foreach (Element element in model.GetElements())
            {
                elements.Add(element);
            }
            return elements;
        }

        /// <summary>
        /// Draws a temporary line between the two points in the dynamics views of the active
        /// viewport. The LineElement is built against the active model but never added to it, so
        /// nothing is stored.
        /// </summary>
        public static void DrawDynamicLine(DPoint3d startPoint, DPoint3d endPoint)
        {
            // Creating RedrawElems instance
            RedrawElems redrawElems = new RedrawElems();

            // Setup Redraw
            redrawElems.SetDynamicsViewsFromActiveViewSet(Bentley.MstnPlatformNET.Session.GetActiveViewport());
            // TempDraw with the LocateLocked purpose; the same setup is used by
            // DrawDynamicElements.
            redrawElems.DrawMode = DgnDrawMode.TempDraw;
            redrawElems.DrawPurpose = DrawPurpose.LocateLocked;

            // Create new element to draw
            DSegment3d segment3D = new DSegment3d(startPoint, endPoint);
            LineElement element = new LineElement
                (Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel(), null, segment3D);
            redrawElems.DoRedraw(element);
        }

        /// <summary>
        /// Builds the key that FindElementByInstanceId parses. It is the bare ID64 for elements
        /// whose model reference is not an attachment, otherwise "designFile:model:logicalName:id".
        /// For example, ID 1234 in model Default of attached roads.dgn with logical name R1 gives
        /// "roads.dgn:Default:R1:1234". The file part is Name without a directory, and a name
        /// containing ':' yields more than four parts, which the parser rejects.
        /// </summary>
        public static string GetElementInstanceId(Bentley.Interop.MicroStationDGN.Element element)
        {
            string elemId = element.ID64.ToString();
            if (!element.ModelReference.IsAttachment)
            {
                return elemId;
            }
            else
            {
                string designFileName = element.ModelReference.DesignFile.Name;
                string modelName = element.ModelReference.Name;
                string attachLogicalName = element.ModelReference.AsAttachment.LogicalName;
                return string.Format("{0}:{1}:{2}:{3}", designFileName, modelName,
                    attachLogicalName, elemId);
            }
        }

        /// <summary>
        /// This method draws elements dynamically in an active view. These elements move
        /// from start position to end position and follow the mouse dynamically.
        /// </summary>
        /// <param name="elements"></param>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        public static void DrawDynamicElements(List<Element> elements, DPoint3d startPoint, DPoint3d endPoint)
        {
            // Creating geometry
            DVector3d vector = new DVector3d(startPoint, endPoint);

            // Creating RedrawElems instance
            RedrawElems redrawElems = new RedrawElems();

            // Setup Redraw
            redrawElems.SetDynamicsViewsFromActiveViewSet(Bentley.MstnPlatformNET.Session.GetActiveViewport());
            // Set up as in DrawDynamicLine, plus a translation set on the RedrawElems before any
            // element is drawn.
            redrawElems.DrawMode = DgnDrawMode.TempDraw;
            redrawElems.DrawPurpose = DrawPurpose.LocateLocked;
            // Move the element along the vector
            redrawElems.Transform = DTransform3d.FromTranslation(vector);

            // set redraw elemets
            // Process each element
            foreach (Element element in elements)
            {
                // Each element is passed through PlacementGuide.Clone and drawn with the shared
                // translation. For example, start (0,0,0) and end (5,2,0) draw every element
                // shifted by (5,2,0). The list may be empty, in which case nothing is drawn.
                redrawElems.DoRedraw(PlacementGuide.Clone(element));
            }
        }
        /// <summary>
        /// Returns the bare ID only when the element's model name, default reference logical name
        /// and directory-free file name all equal those of the active model reference. Otherwise it
        /// returns the four-part form. So an element from another model of the same active file
        /// also gets the long form. This differs from the COM overload, which tests only
        /// IsAttachment.
        /// </summary>
        public static string GetElementInstanceId(Element element)
        {
            // dgn file:element instance id
            string elemId = element.ElementId.ToString();
            string modelName = element.DgnModelRef.GetModelInfo().Name;
            string attachLogicalName = element.DgnModelRef.GetModelInfo().DefaultRefLogical;
            string designFileName = element.DgnModelRef.GetDgnFile().GetFileName();
            designFileName = Path.GetFileName(designFileName);

            string activeDesignFileName = SignsApp.microstation.ActiveDesignFile.Name;
            string activeModelName = SignsApp.microstation.ActiveModelReference.Name;
            string activeAttachLogicalName = SignsApp.microstation.ActiveModelReference.DefaultLogicalName;
            // String == is ordinal and case-sensitive, so names differing only in case produce the
            // four-part form.
            if (modelName==activeModelName && activeAttachLogicalName == attachLogicalName && designFileName == activeDesignFileName)
                return elemId; // this ID is also a pathway to the element
            else
                return
                    string.Format("{0}:{1}:{2}:{3}", designFileName,
                    modelName, attachLogicalName, elemId);
        }

        /// <summary>
        /// Finds the level by name in the active design file and switches color, weight and line
        /// style to their ByLevel values on the COM element. Nothing is rewritten here; the caller
        /// must call Rewrite for the change to be stored.
        /// </summary>
        public static void SetSymbologyByLevel(Bentley.Interop.MicroStationDGN.Element element, string levelName)
        {
            Level lvl = SignsApp.microstation.ActiveDesignFile.Levels.Find(levelName);
            element.Level = lvl;
            element.Color = SignsApp.microstation.ByLevelColor();
            element.LineWeight = SignsApp.microstation.ByLevelLineWeight();
            element.LineStyle = SignsApp.microstation.ByLevelLineStyle();
        }

        /// <summary>
        /// True only for the Text and TextNode element types; any other type, including cells that
        /// contain text, gives false.
        /// </summary>
        public static bool IsText(Element element)
        {
            if (element.ElementType == MSElementType.Text)
                return true;
            if (element.ElementType == MSElementType.TextNode)
                return true;
            return false;
        }

        /// <summary>
        /// Writes "STA. " plus the station, or "STA. N/A" when station is null or empty, into a
        /// post label found by ID in the COM active model reference. In a text node, every line
        /// containing '+' is replaced, and each replacement is redrawn and rewritten. A single text
        /// element is replaced whole only when it contains '+'. The '+' marks a station line, as in
        /// "STA. 12+50.00". Other element types are ignored.
        /// </summary>
        public static void UpdatePostLabelStation(Element postLabelElement,string station)
        {
            string newStation = $"STA. {(string.IsNullOrEmpty(station) ? "N/A" : station)}";
            if (postLabelElement is TextNodeElement)
            {
                var element = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)postLabelElement.ElementId).AsTextNodeElement();
                // Text node lines are numbered from 1 through TextLinesCount.
                for (int i = 1; i <= element.TextLinesCount; i++)
                {
                    if (element.get_TextLine(i).Contains("+"))
                    {
                        element.set_TextLine(i, newStation);
                        element.Redraw(Bentley.Interop.MicroStationDGN.MsdDrawingMode.Normal);
                        element.Rewrite();
                    }
                }
            }
            else if (postLabelElement is TextElement)
            {
                var element = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)postLabelElement.ElementId).AsTextElement();
                {
                    if (element.Text.Contains("+"))
                    {
                        element.Text = newStation;
                        element.Redraw(Bentley.Interop.MicroStationDGN.MsdDrawingMode.Normal);
                        element.Rewrite();
                    }
                }
            }
        }

        /// <summary>
        /// Wraps GetElementByID64 in an Optional, turning any exception into Empty. A null result
        /// from the lookup is handed to Optional.From as it is. GetPanelIds checks both HasValue
        /// and a null Value.
        /// </summary>
        public static Optional<Bentley.Interop.MicroStationDGN.Element> TryGetElementByID64(long id)
        {
            try
            {
                return Optional<Bentley.Interop.MicroStationDGN.Element>.From(GetElementByID64(id));
            }
            catch
            {
            }
            return Optional<Bentley.Interop.MicroStationDGN.Element>.Empty();
        }
        /// <summary>
        /// Builds each of the six item-type wrappers on the element and logs, at error level, each
        /// one that reports valid. It changes and returns nothing. An element that several wrappers
        /// accept produces several log entries.
        /// </summary>
        public static void DebugItemTypeIsValid(Element element)
        {
            var assembly = new AssemblyItemType(element);
            if (assembly.IsValid)
                LogUtility.LogError("DebugIsValid - Element is Assembly");
            var connector = new ConnectorItemType(element);
            if (connector.IsValid)
                LogUtility.LogError("DebugIsValid - Element is Connector");
            var label = new LabelItemType(element);
            if (label.IsValid)
                LogUtility.LogError("DebugIsValid - Element is Label");
            var panel = new PanelItemType(element);
            if (panel.IsValid)
                LogUtility.LogError("DebugIsValid - Element is Panel");
            var post = new PostItemType(element);
            if (post.IsValid)
                LogUtility.LogError("DebugIsValid - Element is Post");
            var shape = new ShapeItemType(element);
            if (shape.IsValid)
                LogUtility.LogError("DebugIsValid - Element is Shape");
        }
        /// <summary>
        /// Same search as the one-argument overload except in the attachment fallback. There, when
        /// testIntersectable is set, a result that is not an IntersectableElement moves on to the
        /// next attachment instead of breaking. The active-model lookup is not filtered by this
        /// flag.
        /// </summary>
        public static Bentley.Interop.MicroStationDGN.Element GetElementByID64(long id, bool testIntersectable)
        {
            if (id == 0)
                return null;
            ElementId elementId = new ElementId(ref id);
            Bentley.Interop.MicroStationDGN.Element element = null;
            try
            {
                element = Utilities.ComApp.ActiveModelReference.GetElementByID64((long)elementId);
            }
            catch
            {
                foreach (Bentley.Interop.MicroStationDGN.Attachment attachment in Utilities.ComApp.ActiveModelReference.Attachments)
                {
                    try
                    {
                        element = attachment.GetElementByID64((long)elementId);
                        if(testIntersectable)
                        {
                            if (element as IntersectableElement == null)
                                continue;
                        }
                        if (element != null)
                        {
                            try
                            {
                                string name = attachment.Name;
                            }
                            catch
                            { }
                            break;
                        }
                    }
                    catch
                    { }
                }
            }
            return element;
        }
        /// <summary>
        /// Wraps every element from GetElements, not only graphic ones, in a PostItemType. The
        /// valid ones are kept in model order.
        /// </summary>
        public static List<PostItemType> FindPostItemTypesFromModel(DgnModel model)
        {
            List<PostItemType> postItemTypes = new List<PostItemType>();
            foreach (Element element in model.GetElements())
            {
                PostItemType postItemType = new PostItemType(element);
                if (postItemType.IsValid)
                {
                    postItemTypes.Add(postItemType);
                }
            }
            return postItemTypes;
        }
        /// <summary>
        /// Returns the first valid assembly among the active model's graphic elements whose Name
        /// equals name exactly, or null. Duplicate names resolve to the first one in model order.
        /// </summary>
        public static AssemblyItemType FindAssemblyByName(string name)
        {
            Element[] elements = SignsApp.GetActiveDgnModel().GetGraphicElements().ToArray();
            foreach (Element element in elements)
            {
                AssemblyItemType assemblyItemType = new AssemblyItemType(element);
                if (assemblyItemType.IsValid && name == assemblyItemType.Name)
                {
                    return assemblyItemType;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first COM attachment of the active model whose Name equals modelName, or
        /// null. The match is by model name only, so attachments of different files that share a
        /// model name resolve to the first one.
        /// </summary>
        public static Bentley.Interop.MicroStationDGN.ModelReference GetModelReference(string modelName)
        {
            foreach (Bentley.Interop.MicroStationDGN.ModelReference attachmentModelRef in SignsApp.microstation.ActiveModelReference.Attachments)
            {
                if (attachmentModelRef.Name == modelName)
                {
                    return attachmentModelRef;
                }
            }
            return null;
        }
        /// <summary>
        /// Parses what GetElementInstanceId produces. A string without ':' is converted with
        /// Convert.ToInt64, which throws on non-numeric text, and is looked up in the active model
        /// only. A string with ':' must split into exactly four parts. Null or empty input returns
        /// null.
        /// </summary>
        public static Element FindElementByInstanceId(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
                return null;
            
            if (!instanceId.Contains(':'))
            {
                long id = Convert.ToInt64(instanceId);
                ElementId elementId = new ElementId(ref id);
                return SignsApp.GetActiveDgnModel().FindElementById(elementId);
            }
            else
            {
                string[] parts = instanceId.Split(':');
                if (parts.Length != 4)
                    return null;
                string designFileName = parts[0];
                string modelName = parts[1];
                string attachmentLogicalName = parts[2];
                string id = parts[3];
                // Each attachment must match file name, model name and logical name in turn. The
                // first one that also holds the ID wins, and null is returned when the loop ends
                // without a match.
                foreach (DgnModelRef modelRef in SignsApp.GetActiveDgnModel().GetDgnAttachments())
                {
                    // Missing-file attachments are skipped before their file or model is read.
                    if (modelRef.AsDgnAttachment().IsMissingFile)
                        continue;

                    string attachmentFileName = Path.GetFileName(modelRef.GetDgnFile().GetFileName());

                    if (designFileName != attachmentFileName)
                        continue;
                    DgnModel dgnModel = modelRef.GetDgnModel();

                    if (modelName!=dgnModel.ModelName)
                        continue;

                    // A reference that is not an attachment gets an empty logical name, so it only
                    // matches an instance id whose third part is empty.
                    string logicalName = modelRef.IsDgnAttachment ? modelRef.AsDgnAttachment().LogicalName : string.Empty;

                    if (attachmentLogicalName != logicalName)
                        continue;

                    // The ID part is converted only after the names match, so a malformed ID
                    // throws only when its file, model and logical name are found.
                    long idNumber = Convert.ToInt64(id);
                    ElementId elementId = new ElementId(ref idNumber);
                    Element element = dgnModel.FindElementById(elementId);
                    if (element == null)
                        continue;
                    // The found element is shifted in memory by the translation from
                    // GetDgnTransformInfo before being returned; the stored element is not
                    // rewritten.
                    TransformInfo transform = GetDgnTransformInfo(dgnModel);
                    element.ApplyTransform(transform);
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the point that Point3dFromTransform3d takes from the attachment's
        /// reference-to-master transform. The attachment is found by model name through
        /// GetModelReference, so the name must match an attachment. The point is scaled from master
        /// units to UORs and returned as a translation from zero to it. For example, (100, 50, 0)
        /// with 10000 UORs per master gives a shift of (1000000, 500000, 0).
        /// </summary>
        public static TransformInfo GetDgnTransformInfo(DgnModel dgnModel)
        {
            double uorPerMaster = dgnModel.GetModelInfo().UorPerMaster;
            Transform3d modelReferenceTransform = GetModelReference(dgnModel.ModelName).AsAttachment.GetReferenceToMasterTransform();
            Point3d origin = SignsApp.microstation.Point3dFromTransform3d(ref modelReferenceTransform);

            // Only this point is used, as a pure translation; any other part of the reference
            // transform is not carried into the result.
            DPoint3d fromPoint = new DPoint3d(origin.X * uorPerMaster, origin.Y * uorPerMaster, origin.Z * uorPerMaster);
            DPoint3d toPoint = DPoint3d.Zero;
            return new TransformInfo(DTransform3d.FromTranslation(new DVector3d(toPoint, fromPoint)));
        }
        /// <summary>
        /// For a valid post, takes the cell's snap origin in UORs and divides each coordinate by
        /// the active model's UORs per master unit. For example, (250000, 120000, 0) with 10000
        /// gives (25, 12, 0). It then makes the post's alignment current and returns
        /// PlacementGuide.GetStation on TalsaNex.CurrentAlignment. The result is empty when the
        /// post is invalid or the alignment cannot be set. The element must be a CellHeaderElement.
        /// </summary>
        internal static string GetNewStation(Element post)
        {
            PostItemType postItemType = new PostItemType(post);
            if (postItemType.IsValid)
            {
                DPoint3d fromPoint = new DPoint3d(0, 0, 0);
                DPoint3d toPoint = new DPoint3d(0, 0, 0);
                (post as CellHeaderElement).GetSnapOrigin(out fromPoint);
                double uorsPerMasterUnit = SignsApp.microstation.ActiveModelReference.UORsPerMasterUnit;
                toPoint.X = fromPoint.X / uorsPerMasterUnit;
                toPoint.Y = fromPoint.Y / uorsPerMasterUnit;
                toPoint.Z = fromPoint.Z / uorsPerMasterUnit;

                if (AlignmentUtility.SetCurrentAlignmentFromName(postItemType.Alignment))
                {
                    return PlacementGuide.GetStation(TalsaNex.CurrentAlignment, toPoint);
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// True whenever the managed instance id has the four-part form, which happens whenever
        /// model name, logical name or file name differ from the active model reference.
        /// </summary>
        public static bool ElementIsInReferenceFile(Element element)
        {
            string instanceId = GetElementInstanceId(element);
            if (instanceId.Contains(':'))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// With element event handling suspended for the using block, finds the label that
        /// references the old element's ID and sets its Id to the new element's ID. It does nothing
        /// when the new element is in a reference.
        /// </summary>
        public static void UpdateAssemblyLabel(Element oldElem, Element newElem)
        {
            using (var se = new SuspendElementEventHandler())
            {
                if (ElementIsInReferenceFile(newElem))
                {
                    return;
                }
                LabelItemType labelItemType = new LabelItemType(TalsaNex.FindLabelWithReferenceId(oldElem.ElementId));
                labelItemType.Id = newElem.ElementId.ToString() ?? "";
            }
        }

        /// <summary>
        /// With element event handling suspended for the whole block, recomputes the post's
        /// station, stores it on the PostItemType, and rewrites the label that references the post.
        /// Text and text node labels are handled as in UpdatePostLabelStation, and cell labels go
        /// through TalsaNex.SetPostLabelCellStation. An empty station is stored empty on the post
        /// but shown as "STA. N/A". Posts in a reference are left unchanged.
        /// </summary>
        public static void UpdatePostAndLabelStation(Element postElement)
        {
            using (var se = new SuspendElementEventHandler())
            {
                if (ElementIsInReferenceFile(postElement))
                {
                    return;
                }
                var station = GetNewStation(postElement);
                var postItemType = new PostItemType(postElement);
                postItemType.Station = station;
                string newStation = $"STA. {(string.IsNullOrEmpty(station) ? "N/A" : station)}";
                Element postLabelElement = TalsaNex.FindLabelWithReferenceId(postElement.ElementId);
                if (postLabelElement is TextNodeElement)
                {
                    var element = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)postLabelElement.ElementId).AsTextNodeElement();
                    for (int i = 1; i <= element.TextLinesCount; i++)
                    {
                        if (element.get_TextLine(i).Contains("+"))
                        {
                            element.set_TextLine(i, newStation);
                            element.Redraw(Bentley.Interop.MicroStationDGN.MsdDrawingMode.Normal);
                            element.Rewrite();
                        }
                    }
                }
                else if (postLabelElement is TextElement)
                {
                    var element = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)postLabelElement.ElementId).AsTextElement();
                    {
                        if (element.Text.Contains("+"))
                        {
                            element.Text = newStation;
                            element.Redraw(Bentley.Interop.MicroStationDGN.MsdDrawingMode.Normal);
                            element.Rewrite();
                        }
                    }
                }
                else if (postLabelElement is CellHeaderElement)
                {
                    TalsaNex.SetPostLabelCellStation(SignsApp.microstation.ActiveModelReference.GetElementByID64((long)postLabelElement.ElementId), newStation);
                }
            }
        }

        /// <summary>
        /// Does nothing unless both wrappers are valid and both elements resolve through
        /// GetElementByID64. A valid old connector is deleted first. A new one is drawn only when
        /// the userConnectOnPlace setting is on, using the assembly's graphic group, so with the
        /// setting off the post is left without a connector.
        /// </summary>
        public static void ReplaceConnector(AssemblyItemType assemblyItemType, PostItemType postItemType, ConnectorItemType connectorItemType)
        {
            if (!assemblyItemType.IsValid || !postItemType.IsValid)
                return;

            var assemblyElement = GetElementByID64((long)assemblyItemType.Element.ElementId);
            var postElement = GetElementByID64((long)postItemType.Element.ElementId);
            if (assemblyElement == null || postElement == null)
                return;

            if(connectorItemType.IsValid)
                connectorItemType.Element.DeleteFromModel();
            if (BraviLia.Properties.Settings.Default.userConnectOnPlace)
                PlacementGuide.DrawConnectorLine(assemblyElement.AsCellElement(), postElement.AsCellElement(), postItemType.AssemblyName, false, assemblyElement.GraphicGroup);
        }

        /// <summary>
        /// Returns the first connector whose TargetItemId equals the post's instance id, or null.
        /// Connectors missing either id are skipped, so a returned connector always has a non-empty
        /// SourceItemId. A post in a reference matches only a connector that stores the four-part
        /// form.
        /// </summary>
        public static ConnectorItemType FindConnectorItemTypeForPost(PostItemType postItemType, List<ConnectorItemType> connectorItemTypes)
        {
            string postIdString = GetElementInstanceId(postItemType.Element);
            foreach (ConnectorItemType connectorItemType in connectorItemTypes)
            {
                if (string.IsNullOrEmpty(connectorItemType.TargetItemId))
                    continue;
                if (string.IsNullOrEmpty(connectorItemType.SourceItemId))
                    continue;
                if (postIdString == connectorItemType.TargetItemId)
                    return connectorItemType;
            }
            return null;
        }

        /// <summary>
        /// Only labels whose HasShape is exactly the string "True" are searched. The result is the
        /// first shape whose LabelId equals the label's bare element ID. Each call rescans every
        /// graphic element of the active model.
        /// </summary>
        public static ShapeItemType FindShapeItemTypeForLabelItemType(LabelItemType labelItemType)
        {
            if (labelItemType.HasShape != "True")
                return null;

            string labelId = labelItemType.Element.ElementId.ToString();
            foreach (ShapeItemType shapeItemType in FindShapeItemTypesFromActiveDgnModel())
            {
                if (shapeItemType.LabelId == labelId)
                    return shapeItemType;
            }
            return null;
        }
        /// <summary>
        /// Returns the first label in the active model whose bare element ID string equals the
        /// shape's LabelId. Unlike the reverse lookup, there is no HasShape check.
        /// </summary>
        public static LabelItemType FindLabelItemTypeForShapeItemType(ShapeItemType shapeItemType)
        {
            foreach (LabelItemType labelItemType in FindLabelItemTypesFromActiveDgnModel())
            {
                if (labelItemType.Element.ElementId.ToString() == shapeItemType.LabelId)
                    return labelItemType;
            }
            return null;
        }

        /// <summary>
        /// With element events suspended, replaces the connector of each post that has one and then
        /// refreshes that post's station. It returns early when the list is empty or the model has
        /// no connectors. Posts without a connector are left unchanged.
        /// </summary>
        public static void ReplaceConnectors(List<PostItemType> postItemTypes)
        {
            using (var se = new SuspendElementEventHandler())
            {
                if (postItemTypes.Count == 0)
                    return;

                List<ConnectorItemType> connectorItemTypes = TalsaNex.FindConnectorItemTypeInActiveDgnModel();
                if (connectorItemTypes.Count == 0)
                    return;

                foreach (PostItemType postItemType in postItemTypes)
                {
                    ConnectorItemType connectorItemType = FindConnectorItemTypeForPost(postItemType, connectorItemTypes);
                    if (connectorItemType != null)
                    {
                        // SourceItemId is non-empty here because FindConnectorItemTypeForPost
                        // skips connectors without one. It is read as a bare ID and searched in
                        // the active model, then in attachments.
                        AssemblyItemType assemblyItemType = new AssemblyItemType(FindElementById(Convert.ToInt64(connectorItemType.SourceItemId)));
                        if (!assemblyItemType.IsValid)
                        {
                            // When the source element is not a valid assembly, the first valid
                            // assembly named after the post's AssemblyName is used instead. That
                            // fallback can also be null, in which case the post is skipped.
                            assemblyItemType = FindAssemblyByName(postItemType.AssemblyName);
                        }
                        if (assemblyItemType != null)
                        {
                            ReplaceConnector(assemblyItemType, postItemType, connectorItemType);
                            UpdatePostAndLabelStation(postItemType.Element);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs UpdatePostAndLabelStation once for each valid post in the active model, each in its
        /// own event-suspended block.
        /// </summary>
        public static void UpdatePostAndLabelStationFromActiveDgnModel()
        {
            foreach (PostItemType postItemType in FindPostItemTypesFromActiveDgnModel())
            {
                UpdatePostAndLabelStation(postItemType.Element);
            }
        }

        public static List<PostItemType> FindPostItemTypesFromActiveDgnModel()
        {
            return FindPostItemTypesFromModel(SignsApp.GetActiveDgnModel());
        }

        /// <summary>
        /// Uses graphic elements only and keeps the valid label wrappers in model order; the shape
        /// variant below works the same way.
        /// </summary>
        public static List<LabelItemType> FindLabelItemTypesFromActiveDgnModel()
        {
            List<LabelItemType> labelItemTypes = new List<LabelItemType>();
            DgnModel model = SignsApp.GetActiveDgnModel();
            Element[] elements = model.GetGraphicElements().ToArray();
            foreach (Element element in elements)
            {
                LabelItemType labelItemType = new LabelItemType(element);
                if (labelItemType.IsValid)
                {
                    labelItemTypes.Add(labelItemType);
                }
            }
            return labelItemTypes;
        }

        public static List<ShapeItemType> FindShapeItemTypesFromActiveDgnModel()
        {
            List<ShapeItemType> shapeItemTypes = new List<ShapeItemType>();
            DgnModel model = SignsApp.GetActiveDgnModel();
            Element[] elements = model.GetGraphicElements().ToArray();
            foreach (Element element in elements)
            {
                ShapeItemType shapeItemType = new ShapeItemType(element);
                if (shapeItemType.IsValid)
                {
                    shapeItemTypes.Add(shapeItemType);
                }
            }
            return shapeItemTypes;
        }

        /// <summary>
        /// Returns the assembly's own ID first, then the ID64 of each element from GetSubElements,
        /// all as strings. The list is empty when the ID does not resolve to a COM CellElement.
        /// Reset places the enumerator before the first item, so the first MoveNext visits it.
        /// </summary>
        public static List<string> GetAssemblyAndPanelIds(Element assemblyElement)
        {
            List<string> panelIds = new List<string>();
            Bentley.Interop.MicroStationDGN.Element element = GetElementByID64((long)assemblyElement.ElementId);
            CellElement cellElement = element as CellElement;
            if (cellElement == null)
                return panelIds;
            panelIds.Add(cellElement.ID64.ToString());
            ElementEnumerator elements = cellElement.GetSubElements();
            elements.Reset();
            while (elements.MoveNext())
            {
                panelIds.Add(elements.Current.ID64.ToString());
            }
            return panelIds;
        }
        /// <summary>
        /// Same walk as GetAssemblyAndPanelIds but without the assembly's own ID. Lookup exceptions
        /// and non-cell elements both produce an empty list.
        /// </summary>
        public static List<string> GetPanelIds(Element assemblyElement)
        {
            List<string> panelIds = new List<string>();
            Optional<Bentley.Interop.MicroStationDGN.Element> element = TryGetElementByID64((long)assemblyElement.ElementId);
            if (!element.HasValue || element.Value == null)
                return panelIds;
            if (!element.Value.IsCellElement())
                return panelIds;
            ElementEnumerator elements = element.Value.AsCellElement().GetSubElements();
            elements.Reset();
            while (elements.MoveNext())
            {
                panelIds.Add(elements.Current.ID64.ToString());
            }
            return panelIds;
        }
        /// <summary>
        /// Goes from the shape to its label through LabelId, then from the label to its assembly;
        /// null when no label matches.
        /// </summary>
        private static Element FindAssemblyElementFromItemType(ShapeItemType shapeItemType, List<ConnectorItemType> connectorItemTypes)
        {
            LabelItemType labelItemType = FindLabelItemTypeForShapeItemType(shapeItemType);
            if (labelItemType == null)
                return null;
            return FindAssemblyElementFromItemType(labelItemType, connectorItemTypes);
        }

        /// <summary>
        /// A panel's assembly is its parent element, accepted only when the parent passes the
        /// assembly test.
        /// </summary>
        private static Element FindAssemblyElementFromItemType(PanelItemType panelItemType)
        {
            Element parentElement = panelItemType.Element.ParentElement;
            if (parentElement != null && SignsItemTypeLibrary.IsAssemblyElement(parentElement))
              return parentElement;
            return null;
        }

        private static Element FindAssemblyElementFromItemType(ConnectorItemType connectorItemType)
        {
            if (!connectorItemType.IsValid)
                return null;
            // A connector with an empty source id ties to no assembly.
            if (string.IsNullOrEmpty(connectorItemType.SourceItemId))
                return null;
            return FindElementById(Convert.ToInt64(connectorItemType.SourceItemId));
        }


        /// <summary>
        /// Follows the post to its connector and then to the connector's source element, which is
        /// returned without an assembly check.
        /// </summary>
        private static Element FindAssemblyElementFromItemType(PostItemType postItemType, List<ConnectorItemType> connectorItemTypes)
        {
            if (!postItemType.IsValid)
                return null;
            ConnectorItemType connector = FindConnectorItemTypeForPost(postItemType, connectorItemTypes);
            if (connector != null && connector.IsValid)
            {
                return FindElementById(Convert.ToInt64(connector.SourceItemId));
            }
            return null;
        }

        /// <summary>
        /// A label's Id can name an assembly, a panel or a post. For a panel, the label resolves
        /// through the panel's parent. For a post, it resolves through the post's connector to the
        /// connector's source element. Any other element type gives null.
        /// </summary>
        private static Element FindAssemblyElementFromItemType(LabelItemType labelItemType, List<ConnectorItemType> connectorItemTypes)
        {
            // A label with an empty or non-numeric Id belongs to no element.
            if (!long.TryParse(labelItemType.Id, out long id))
                return null;
            Element element = FindElementById(id);
            if (SignsItemTypeLibrary.IsAssemblyElement(element))
            {
                return element;
            }
            else if (SignsItemTypeLibrary.IsPanelElement(element))
            {
                return FindAssemblyElementFromItemType(new PanelItemType(element));
            }
            else if (SignsItemTypeLibrary.IsPostElement(element))
            {
                PostItemType postItemType = new PostItemType(element);
                ConnectorItemType connector = FindConnectorItemTypeForPost(postItemType, connectorItemTypes);
                if (connector == null)
                    return null;
                return FindElementById(Convert.ToInt64(connector.SourceItemId));
            }
            return null;
        }
        /// <summary>
        /// The public entry passes no transform, so it only gathers the existing related elements
        /// and copies nothing.
        /// </summary>
        public static List<Element> FindAssemblyElementsForElement(Element element)
        {
            return FindAssemblyElementsForElement(element, null);
        }
        /// <summary>
        /// Chooses the resolution path by testing the element in a fixed order: assembly, post,
        /// connector, label, shape, panel. The first test that matches decides, and null is
        /// returned when none does.
        /// </summary>
        public static Element FindAssemblyElementForElement(Element element, List<ConnectorItemType> connectorItemTypes)
        {
            Element assemblyElement = null;
            if (SignsItemTypeLibrary.IsAssemblyElement(element))
            {
                assemblyElement = element;
            }
            else if (SignsItemTypeLibrary.IsPostElement(element))
            {
                assemblyElement = FindAssemblyElementFromItemType(new PostItemType(element), connectorItemTypes);
            }
            else if (SignsItemTypeLibrary.IsConnectorElement(element))
            {
                assemblyElement = FindAssemblyElementFromItemType(new ConnectorItemType(element));
            }
            else if (SignsItemTypeLibrary.IsLabelElement(element))
            {
                assemblyElement = FindAssemblyElementFromItemType(new LabelItemType(element), connectorItemTypes);
            }
            else if (SignsItemTypeLibrary.IsShapeElement(element))
            {
                assemblyElement = FindAssemblyElementFromItemType(new ShapeItemType(element), connectorItemTypes);
            }
            else if (SignsItemTypeLibrary.IsPanelElement(element))
            {
                assemblyElement = FindAssemblyElementFromItemType(new PanelItemType(element));
            }
            return assemblyElement;
        }
        /// <summary>
        /// Each Copy overload wraps the result of CopyElement. When the copy fails, that null is
        /// what the new wrapper is built on.
        /// </summary>
        public static PanelItemType Copy(PanelItemType panelItemType, TransformInfo transform, uint graphicGroupNumber)
        {
            return new PanelItemType(CopyElement(panelItemType.Element, transform, graphicGroupNumber));
        }
        public static AssemblyItemType Copy(AssemblyItemType assemblyItemType, TransformInfo transform, uint graphicGroupNumber)
        {
            return new AssemblyItemType(CopyElement(assemblyItemType.Element, transform, graphicGroupNumber));
        }
        public static PostItemType Copy(PostItemType postItemType, TransformInfo transform, uint graphicGroupNumber)
        {
            return new PostItemType(CopyElement(postItemType.Element, transform, graphicGroupNumber));
        }
        public static LabelItemType Copy(LabelItemType labelItemType, TransformInfo transform, uint graphicGroupNumber)
        {
            return new LabelItemType(CopyElement(labelItemType.Element, transform, graphicGroupNumber));
        }
        public static ShapeItemType Copy(ShapeItemType shapeItemType, TransformInfo transform, uint graphicGroupNumber)
        {
            return new ShapeItemType(CopyElement(shapeItemType.Element, transform, graphicGroupNumber));
        }
        /// <summary>
        /// Looks up both cells in the COM active model reference only, then passes the post's
        /// AssemblyName and the number, cast to int, to PlacementGuide.DrawConnectorLine.
        /// </summary>
        public static void DrawConnectorLine(AssemblyItemType assemblyItemType, PostItemType postItemType, uint graphicGroupNumber)
        {
            string name = postItemType.AssemblyName;
            CellElement assemblyCellElement = Utilities.ComApp.ActiveModelReference.GetElementByID64((long)assemblyItemType.Element.ElementId).AsCellElement();
            CellElement postCellElement = Utilities.ComApp.ActiveModelReference.GetElementByID64((long)postItemType.Element.ElementId).AsCellElement();
            // graphicGroupNumber is a poor name -> should be anchorNumber
            PlacementGuide.DrawConnectorLine(assemblyCellElement, postCellElement, name, false,(int) graphicGroupNumber);
        }

        /// <summary>
        /// Returns the first post label whose Id equals the post's bare element ID, not its
        /// instance id; null when none matches.
        /// </summary>
        public static LabelItemType FindLabelItemTypeForPostItemType(PostItemType postItemType, List<LabelItemType> labelItemTypes)
        {
            foreach (LabelItemType labelItemType in labelItemTypes)
            {
                if (labelItemType.IsPostLabel)
                {
                    if (labelItemType.Id == postItemType.Element.ElementId.ToString())
                    {

                        return labelItemType;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Matches panel labels and post-count labels whose Id equals assemblyId. That ID may
        /// belong to the assembly or to one of its panels, as listed by GetAssemblyAndPanelIds.
        /// </summary>
        public static LabelItemType FindLabelItemTypeForAssemblyId(string assemblyId, List<LabelItemType> labelItemTypes)
        {
            foreach (LabelItemType labelItemType in labelItemTypes)
            {
                if (labelItemType.IsPanelLabel || labelItemType.IsPostCountLabel)
                {
                    if (assemblyId == labelItemType.Id)
                        return labelItemType;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the assembly's children for the given ID and stops at the first ID match. It
        /// returns the panel only if that child is a valid panel, otherwise null. Convert.ToInt64
        /// throws on non-numeric text.
        /// </summary>
        public static PanelItemType FindPanelItemTypeForId(AssemblyItemType assemblyItemType, string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            long idLong = Convert.ToInt64(id);
            foreach (Element child in assemblyItemType.Element.GetChildren())
            {
                if((long)child.ElementId == idLong)
                {
                    PanelItemType panelItemType = new PanelItemType(child);
                    if (panelItemType.IsValid)
                        return panelItemType;
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first valid panel child whose Location equals location exactly. This is how
        /// a panel of the original assembly is matched to its counterpart in a copy, whose IDs
        /// differ.
        /// </summary>
        public static PanelItemType FindPanelItemTypeForLocation(AssemblyItemType assemblyItemType, string location)
        {
            if (string.IsNullOrEmpty(location))
                return null;
            foreach (Element child in assemblyItemType.Element.GetChildren())
            {
                PanelItemType panelItemType = new PanelItemType(child);
                if(panelItemType.IsValid)
                {
                    if(panelItemType.Location == location)
                    {
                        return panelItemType;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Resolves the assembly for the element and gathers its panel ids, labels, shapes, posts
        /// and connectors. Without a transform, it returns the original elements in this order:
        /// assembly, posts, post labels, assembly and panel labels, connectors, assembly shapes,
        /// post shapes. With a transform, it copies the whole group instead, and the returned list
        /// stays empty.
        /// </summary>
        private static List<Element> FindAssemblyElementsForElement(Element element, TransformInfo transform)
        {
            List<Element> result = new List<Element>();
            // Adds a wrapper's element only when the wrapper is valid, so stale or failed lookups
            // never reach the result.
            void AddElementOfItemTypeToResultsIfValid(BaseItemType itemType)
            {
                if (itemType.IsValid)
                {
                    result.Add(itemType.Element);
                }
            }
            AssemblyItemType originalAssemblyItemType = null;
            List<PostItemType> originalPostItemTypes = new List<PostItemType>();
            List<LabelItemType> originalAssemblyLabelItemTypes = new List<LabelItemType>();
            List<LabelItemType> originalPostLabelItemTypes = new List<LabelItemType>();
            List<ConnectorItemType> originalConnectorItemTypes = new List<ConnectorItemType>();
            List<ShapeItemType> originalAssemblyShapeItemTypes = new List<ShapeItemType>();
            List<ShapeItemType> originalPostShapeItemTypes = new List<ShapeItemType>();
            AssemblyItemType newAssemblyItemType = null;

            List<ConnectorItemType> connectorItemTypes = TalsaNex.FindConnectorItemTypeInActiveDgnModel();
            Element assemblyElement = FindAssemblyElementForElement(element, connectorItemTypes);
            if (assemblyElement == null)
                return result;
            // One graphic group number is taken before any copy and shared by every copy and
            // connector made in this call.
            uint graphicGroupNumber = (uint)SignsApp.microstation.UpdateGraphicGroupNumber();
            originalAssemblyItemType = new AssemblyItemType(assemblyElement);
            // IDs are read from the original assembly before copying, so labels are matched
            // against the original panels.
            List<string> panelIds = GetAssemblyAndPanelIds(assemblyElement);
            List<LabelItemType> labelItemTypes = FindLabelItemTypesFromActiveDgnModel();
            // Makes the assembly's alignment current so later station updates of copied posts use
            // it. The returned flag is not checked.
            AlignmentUtility.SetCurrentAlignmentFromName(originalAssemblyItemType.Alignment);

            if (transform != null)
            {
                // The new name is computed from the original before the copy exists, then written
                // onto the copied assembly.
                string newAssemblyName = TalsaNex.GetNextAssemblyName(originalAssemblyItemType.Name);
                newAssemblyItemType = Copy(originalAssemblyItemType, transform, graphicGroupNumber);
                newAssemblyItemType.Name = newAssemblyName;

                // change assemblyName in new panel item types and change the cell names
                foreach (Element panelElement in newAssemblyItemType.Element.GetChildren())
                {
                    PanelItemType panelItemType = new PanelItemType(panelElement);
                    if (panelItemType.IsValid)
                    {
                        panelItemType.AssemblyName = newAssemblyName;
                        // Each valid panel of the copy gets the new assembly name both in its item
                        // type and as its cell name.
                        ChangeCellName(panelElement, newAssemblyName);
                    }
                }
            }

            foreach (string panelId in panelIds)
            {
                LabelItemType labelItemType = FindLabelItemTypeForAssemblyId(panelId, labelItemTypes);
                if (labelItemType != null)
                {
                    originalAssemblyLabelItemTypes.Add(labelItemType);
                    ShapeItemType shapeItemType = FindShapeItemTypeForLabelItemType(labelItemType);
                    if (shapeItemType != null)
                    {
                        originalAssemblyShapeItemTypes.Add(shapeItemType);
                    }
                    if (transform != null)
                    {
                        LabelItemType newLabelItemType = Copy(labelItemType, transform, graphicGroupNumber);
                        string newAssemblyIdString = string.Empty;
                        // A label on the assembly itself is repointed to the new assembly's ID. A
                        // panel label is repointed to the copied panel with the same Location.
                        // When no panel matches, the label's Id becomes an empty string.
                        if(labelItemType.Id == originalAssemblyItemType.Element.ElementId.ToString())
                        {
                            newAssemblyIdString = newAssemblyItemType.Element.ElementId.ToString();
                        }
                        else
                        {
                            PanelItemType originalPanelItemType = FindPanelItemTypeForId(originalAssemblyItemType, panelId);
                            if(originalPanelItemType != null)
                            {
                                string location = originalPanelItemType.Location;
                                PanelItemType newPanelItemType = FindPanelItemTypeForLocation(newAssemblyItemType, location);
                                if(newPanelItemType !=null)
                                {
                                    newAssemblyIdString = newPanelItemType.Element.ElementId.ToString();
                                }
                            }
                        }
                        newLabelItemType.Id = newAssemblyIdString;
                        if (shapeItemType != null)
                        {
                            ShapeItemType newShapeItemType = Copy(shapeItemType, transform, graphicGroupNumber);
                            // The copied shape is tied to the copied label through the label's new
                            // element ID.
                            newShapeItemType.LabelId = newLabelItemType.Element.ElementId.ToString();
                        }
                    }
                }
            }

            // Posts come from the original assembly, so copies are made from the originals even
            // when a transform is given.
            originalPostItemTypes = TalsaNex.FindAllPostsFromAssemblyElement(assemblyElement);
            foreach (PostItemType originalPostItemType in originalPostItemTypes)
            {
                PostItemType newPostItemType = null;
                if (transform != null)
                {
                    newPostItemType = Copy(originalPostItemType, transform, graphicGroupNumber);
                    // A connector is drawn between the new assembly and the new post with the
                    // shared number.
                    DrawConnectorLine(newAssemblyItemType, newPostItemType,graphicGroupNumber);
                }
                ConnectorItemType connectorItemType = FindConnectorItemTypeForPost(originalPostItemType, connectorItemTypes);
                // The value is null when the post has no connector, and nothing is added then.
                if (connectorItemType != null)
                    originalConnectorItemTypes.Add(connectorItemType);
                LabelItemType postLabelItemType = FindLabelItemTypeForPostItemType(originalPostItemType, labelItemTypes);
                if (postLabelItemType != null)
                {
                    originalPostLabelItemTypes.Add(postLabelItemType);
                    LabelItemType newPostLabelItemType = null;
                    if (transform != null)
                    {
                        newPostLabelItemType = Copy(postLabelItemType, transform, graphicGroupNumber);
                        // The copied post label stores the new post's bare ID, the form that
                        // FindLabelItemTypeForPostItemType compares.
                        newPostLabelItemType.Id = newPostItemType.Element.ElementId.ToString();
                    }
                    ShapeItemType postShapeItemType = FindShapeItemTypeForLabelItemType(postLabelItemType);
                    if (postShapeItemType != null)
                    {
                        originalPostShapeItemTypes.Add(postShapeItemType);
                        if (transform != null)
                        {
                            ShapeItemType newPostShapeItemType = Copy(postShapeItemType, transform, graphicGroupNumber);
                            newPostShapeItemType.LabelId = newPostLabelItemType.Element.ElementId.ToString();
                        }
                    }
                }
                if (transform != null)
                {
                    // The copied post's station is recomputed at its new location, which also
                    // rewrites its copied label.
                    UpdatePostAndLabelStation(newPostItemType.Element);
                }
            }
            if (transform == null)
            {
                // The assembly is added without a validity check, since it was already resolved;
                // every other element is added only if its wrapper is valid.
                result.Add(originalAssemblyItemType.Element);
                foreach (PostItemType postItemType in originalPostItemTypes)
                {
                    AddElementOfItemTypeToResultsIfValid(postItemType);
                }
                foreach (LabelItemType labelItemType in originalPostLabelItemTypes)
                {
                    AddElementOfItemTypeToResultsIfValid(labelItemType);
                }
                foreach (LabelItemType labelItemType in originalAssemblyLabelItemTypes)
                {
                    AddElementOfItemTypeToResultsIfValid(labelItemType);
                }
                foreach (ConnectorItemType connectorItemType in originalConnectorItemTypes)
                {
                    AddElementOfItemTypeToResultsIfValid(connectorItemType);
                }
                foreach (ShapeItemType shapeItemType in originalAssemblyShapeItemTypes)
                {
                    AddElementOfItemTypeToResultsIfValid(shapeItemType);
                }
                foreach (ShapeItemType shapeItemType in originalPostShapeItemTypes)
                {
                    AddElementOfItemTypeToResultsIfValid(shapeItemType);
                }
            }
            return result;
        }

        /// <summary>
        /// The centre of the range that holds every element: a cell by its range, any other
        /// element by its snap origin.
        /// </summary>
        public static DPoint3d FindCenterOfElements(List<Element> elements)
        {
            // Minimums start at MaxValue and maximums at MinValue, so the first element sets both.
            // For example, a cell spanning (0,0,0)-(10,4,0) and a text at (20,2,0) give the centre
            // (10,2,0). An empty list returns the origin. A non-cell element must be a
            // DisplayableElement for the cast to succeed.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (Element element in elements)
            {
                DRange3d range = new DRange3d();
                // A cell contributes its full range from CalcElementRange, while any other element
                // contributes a zero-size range at its snap origin.
                if (element is CellHeaderElement cell) cell.AsCellQuery().CalcElementRange(out range);
                else
                {
                    ((DisplayableElement)element).GetSnapOrigin(out DPoint3d origin);
                    range.Low = origin; range.High = origin;
                }
                minX = Math.Min(minX, range.Low.X); minY = Math.Min(minY, range.Low.Y); minZ = Math.Min(minZ, range.Low.Z);
                maxX = Math.Max(maxX, range.High.X); maxY = Math.Max(maxY, range.High.Y); maxZ = Math.Max(maxZ, range.High.Z);
            }
            return elements.Count == 0 ? new DPoint3d(0, 0, 0) : new DPoint3d((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        }
    }
}
