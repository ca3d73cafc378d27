using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.Interop.MicroStationDGN;
using Common;

namespace BraviLia
{
    /// <summary>
    /// Works with the data entry (enter data) fields of sign cells: it reads them, clears them and
    /// writes panel text into them.
    /// </summary>
    public class FieldSetters
    {
        public FieldSetters()
        {
        }

        /// <summary>
        /// This method returns list of vertices created by Sub elements of complex shape.
        /// </summary>
        private Point3d[] GetVerticesFromComplexShape(ComplexShapeElement complexShape)
        {
            List<Point3d> vertices = new List<Point3d>();
            ElementEnumerator subElements = complexShape.GetSubElements();
            subElements.Reset();
            while (subElements.MoveNext())
            {
                Element ele = subElements.Current;
                if (ele.IsLineElement())
                {
                    vertices.Add(ele.AsLineElement().StartPoint);
                }
                else
                {
                    if (ele.IsArcElement())
                    {
                        vertices.Add(ele.AsArcElement().StartPoint);
                    }
                }
            }
            vertices.Add(vertices[0]);
            return vertices.ToArray();
        }

        /// <summary>
        /// This method checks the vertices of small shape against the vertices of big shape.
        /// </summary>
        private bool CheckIfBigShapeEnclosesSmallShape(ComplexShapeElement bigComplexShape, ComplexShapeElement smallComplexShape)
        {
            try
            {
                Point3d[] smallShapeVertices = GetVerticesFromComplexShape(smallComplexShape);
                Point3d[] bigShapeVertices = GetVerticesFromComplexShape(bigComplexShape);
                for (int i = 0; i < smallShapeVertices.Count(); i++)
                {
                    if (0 > SignsApp.microstation.Point3dInPolygonXY(smallShapeVertices[i],
                        bigShapeVertices, 0.001))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("EXCEPTION - CheckIfBigShapeEnclosesSmallShape:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// This method checks if given shape encloses any other shape with hole. this is called when selected shape is not a hole.
        /// </summary>
        private bool EnclosesShapeWithHole(CellElement cell, ComplexShapeElement complexShape)
        {
            ElementEnumerator subElements = cell.GetSubElements();
            subElements.Reset();
            while (subElements.MoveNext())
            {
                Element ele = subElements.Current;
                if (ele.IsComplexShapeElement() && ele.AsComplexShapeElement().IsClosedElement() && ele.AsComplexShapeElement().IsHole)
                {
                    if (CheckIfBigShapeEnclosesSmallShape(complexShape, ele.AsComplexShapeElement()) &&
                        complexShape.Area() >= ele.AsComplexShapeElement().Area())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This method checks if given cell is a mask element cell.
        /// </summary>
        private bool IsGroupedHoleElement(CellElement cell)
        {
            ElementEnumerator subElements = cell.GetSubElements();
            subElements.Reset();
            while (subElements.MoveNext())
            {
                Element ele = subElements.Current;
                if (ele.IsComplexShapeElement() && ele.AsComplexShapeElement().IsClosedElement() && !ele.AsComplexShapeElement().IsHole)
                {
                    if (EnclosesShapeWithHole(cell, ele.AsComplexShapeElement()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// this method checks if given cell contains cell with grouped  hole.
        /// for example: Cell Caution-enter text here-50-3 contains Data Point for entering text and Cell withshape and hole (refer cell RailRoadCrossingImpaired)
        /// </summary>
        private bool CellContainsGroupedHole(CellElement cell)
        {
            ElementEnumerator subElements = cell.GetSubElements();
            subElements.Reset();
            while (subElements.MoveNext())
            {
                Element ele = subElements.Current;
                if (ele.IsCellElement() && IsGroupedHoleElement(ele.AsCellElement()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method checks if cell contains enter data fields.
        /// </summary>
        private bool CellContainsEnterDataField(CellElement cell)
        {
            ElementEnumerator subElements = cell.GetSubElements();
            subElements.Reset();
            while (subElements.MoveNext())
            {
                Element ele = subElements.Current;
                if (ele.IsTextElement() && ele.AsTextElement().DataEntryRegionsCount > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method checks if the cell can be modified. if the cell contains grouped hole, text inside the data entry field creates 
        /// mask over grouped hole. to avoid this scenario we are checking if cell contains grouped hole and enter data field.
        /// </summary>
        private bool EnterDataFieldCellCanBeModified(CellElement cell)
        {
            return !(CellContainsEnterDataField(cell) && CellContainsGroupedHole(cell));
        }

        /// <summary>
        /// Insert field data in the oCell
        /// </summary>
        public CellElement InsertFieldData(CellElement oCell, SignPanel panel)
        {
            if (!EnterDataFieldCellCanBeModified(oCell))
            {
                string message = "Cell contains a grouped hole. Unable to change field data.";
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                SignsApp.microstation.MessageCenter.AddMessage(message, string.Empty, MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                LogUtility.LogError(message);
                return oCell;
            }

            // The cell is erased first and only redrawn normally on success, so if an exception is
            // thrown the cell stays erased on screen.
            oCell.Redraw(MsdDrawingMode.msdDrawingModeErase);
            try
            {
                int scannedFieldAt = 0;
                int cellIndex = 0;

                //RailRoadCrossing-HeightWidth - includes Data
                oCell.ResetElementEnumeration();
                while (oCell.MoveToNextElement(true, ref cellIndex))
                {
                    Element ele = oCell.CopyCurrentElement();
                    // Every text with a data entry region counts, as in SetFields. Fields are
                    // filled in the order they are enumerated, and that must match the order
                    // SetFields used to number them.
                    if (ele.IsTextElement() && ele.AsTextElement().DataEntryRegionsCount > 0)
                    {
                        // A blank panel field keeps the cell's existing text, but the field index
                        // still moves on so later fields stay aligned. There must be a Fields
                        // entry for every matching text element, or the indexing throws. A text
                        // with more regions keeps its whole text and gets the field in region 1,
                        // the region SetFields reads back.
                        if (panel.Fields[scannedFieldAt].Trim().Length > 0)
                        {
                            if (ele.AsTextElement().DataEntryRegionsCount == 1)
                                ele.AsTextElement().Text = panel.Fields[scannedFieldAt];
                            ele.AsTextElement().set_DataEntryRegionText(1, panel.Fields[scannedFieldAt]);
                            oCell.ReplaceCurrentElement(ele);
                        }
                        scannedFieldAt++;
                    }
                }
                oCell.Redraw(MsdDrawingMode.msdDrawingModeNormal);
                return oCell;
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }

            return oCell;
        }

        /// <summary>
        /// Clears the panel and marks one empty, used field for each data entry text in the library
        /// cell. Any missing name, library or file makes it return quietly with the fields cleared.
        /// </summary>
        public void SetFields(SignPanel panel)
        {
            try
            {
                if (panel == null)
                {
                    return;
                }

                panel.ClearFields();

                string libname = panel.BlockLibrary;
                string cellname = panel.BlockName;
                string cellLibraryPath = string.Empty;

                if (string.IsNullOrWhiteSpace(cellname))
                {
                    return;
                }

                //User".Guide-Signs.cel"
                if (SignsApp.appSettings.UseGuideSign(panel.PanelClass))
                {
                    // For guide signs the cell library is the file userCustomGuide. libname is set
                    // to its folder, but it is not used after this point.
                    cellLibraryPath = Properties.Settings.Default.userCustomGuide;
                    FileInfo fi = new FileInfo(cellLibraryPath);
                    libname = fi.DirectoryName;
                }
                else
                {
                    //e.g. USStreetSignCells.dgn
                    if (string.IsNullOrWhiteSpace(libname))
                    {
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(Properties.Settings.Default.userPanelBlockFolder))
                    {
                        return;
                    }
                    // Plain string concatenation, so userPanelBlockFolder must end with a
                    // backslash, as BrowseLocalFolder guarantees.
                    cellLibraryPath = Properties.Settings.Default.userPanelBlockFolder + libname;
                }

                if (!File.Exists(cellLibraryPath))
                {
                    return;
                }

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                // The cell library must be attached before CreateCellElement3 can find the cell by
                // name.
                SignsApp.microstation.AttachCellLibrary(cellLibraryPath, default(MsdConversionMode));
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                //Get Cell Data
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                CellElement cell = SignsApp.microstation.CreateCellElement3(panel.BlockName, SignsApp.microstation.Point3dZero(), false);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                if (!EnterDataFieldCellCanBeModified(cell))
                {
                    string message = "Cell contains a grouped hole. Unable to change field data.";
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    SignsApp.microstation.MessageCenter.AddMessage(message, string.Empty, MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'MicroStation' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    LogUtility.LogError(message);
                    return;
                }

                ElementEnumerator subElements = cell.GetSubElements();

                int fieldIndex = 0;
                subElements.Reset();
                while (subElements.MoveNext())
                {
                    Element element = subElements.Current;
                    if (element.IsGraphical && element.IsTextElement() && element.AsTextElement().DataEntryRegionsCount > 0)
                    {
                        panel.Fields[fieldIndex] = "";
                        panel.FieldsUsed[fieldIndex] = true;
                        fieldIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Reads the current field text of a placed panel: the data entry texts of the panel cell
        /// panelElementId, copied in the order they are enumerated.
        /// </summary>
        internal void SetFields(long panelElementId, ref SignPanel panel)
        {
            try
            {
                if (panel == null)
                {
                    return;
                }

                //Clear the field data
                panel.ClearFields();

                ModelReference model = SignsApp.microstation.ActiveModelReference;

                long id = panelElementId;
                Element panelElement = model.GetElementByID(ref id);
                var cell = panelElement.AsCellElement();
                ElementEnumerator subElements = cell.GetSubElements();

                int fieldIndex = 0;
                subElements.Reset();
                while (subElements.MoveNext())
                {
                    // The placed panel cell's own data entry texts, in the order SetFields(panel)
                    // numbers them in the library cell.
                    Element element = subElements.Current;
                    if (element.IsGraphical && element.IsTextElement() && element.AsTextElement().DataEntryRegionsCount > 0)
                    {
                        panel.Fields[fieldIndex] = element.AsTextElement().get_DataEntryRegionText(1);
                        panel.FieldsUsed[fieldIndex] = true;
                        fieldIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }
    }
}
