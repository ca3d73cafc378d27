namespace BraviLia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Bentley.GeometryNET;
    using Bentley.Interop.MicroStationDGN;
    using Bentley.MstnPlatformNET;

    public class BuildSignCells
    {
        public BuildSignCells()
        {
        }

        private void SetLocation(CellElement cell, string location)
        {
            // Attach location to cell
            DataBlock dataBlock = (DataBlock)Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.CreateObjectInMicroStation("MicroStationDGN.DataBlock");
            dataBlock.Offset = 0;
            // The location string is written at offset zero and stored under
            // TalsaNex.AttributeId, where it can be read back from the cell.
            dataBlock.CopyString(ref location, true);
            cell.AddUserAttributeData(TalsaNex.AttributeId, dataBlock);
        }

        public CellElement GetPanelCellWithFields(SignPanel panel)
        {
            try
            {
                // Get attached library cell
                CellElement cell = GetCellFromLibrary(panel);

                if (cell == null)
                {
                    Common.LogUtility.LogError("Unable to get cell from userPanelBlockFolder.");
                    return null;
                }

                SetLocation(cell, panel.Location);

                // A location starting with 'B' is turned 180 degrees about Z around the cell
                // origin; an empty location would throw here and land in the catch below.
                if (panel.Location[0] == 'B')
                {
                    // Flip panel
                    Matrix3d rotationMatrix = SignsApp.microstation.Matrix3dFromVectorAndRotationAngle(SignsApp.microstation.Point3dFromXYZ(0, 0, 1), System.Math.PI);
                    Transform3d transform = SignsApp.microstation.Transform3dFromMatrix3dAndFixedPoint3d(rotationMatrix, cell.Origin);
                    cell.Transform(transform);
                }

                // A level failure is logged inside SetPanelLevel and does not stop the fields from
                // being filled in.
                SetPanelLevel(ref cell, panel.State);

                FieldSetters setter = new FieldSetters();
                return setter.InsertFieldData(cell, panel);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("BuildSignCells.GetPanelCellWithFields Exception: " + ex.Message);
                Common.LogUtility.LogEx(ex);
            }

            return null;
        }

        public CellElement BuildAssemblyCell(SignAssembly assembly)
        {
            try
            {
                if (assembly == null || assembly.Panels.Count == 0)
                {
                    return null;
                }

                List<Element> elements = new List<Element>();

                // The layout is updated before any panel cell is built, because each panel's
                // placement point is read while it is built.
                TalsaNex.UpdateSignAssemblyLayout(assembly);

                foreach (SignPanel panel in assembly.Panels)
                {
                    // A panel that fails is left out (GetPanelCellWithFields has logged why), so
                    // the other panels still make the assembly cell.
                    CellElement panelCell = GetPanelCellWithFields(panel);
                    if (panelCell != null)
                        elements.Add(panelCell);
                }

                // No panel made a cell: there is no assembly to place.
                if (elements.Count == 0)
                {
                    return null;
                }

                // The assembly cell's origin is the zero point, so panel positions come only from
                // their own placement points.
                return SignsApp.microstation.CreateCellElement1(assembly.Name, elements.ToArray(), SignsApp.microstation.Point3dZero(), false);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return null;
        }

        public void AttachCellLibraries(SignAssembly assembly)
        {
            foreach (SignPanel panel in assembly.Panels)
            {
                string libraryPath = string.Empty;
                // Panel classes containing "spec" in any case use the custom guide library instead
                // of the panel block folder.
                if (panel.PanelClass.ToLower().Contains("spec"))
                {
                    libraryPath = Properties.Settings.Default.userCustomGuide;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(Properties.Settings.Default.userPanelBlockFolder))
                    {
                        // A blank panel block folder skips this panel only; later panels are still
                        // attached.
                        continue;
                    }
                    else
                        libraryPath = Properties.Settings.Default.userPanelBlockFolder + panel.BlockLibrary;
                }

                SignsApp.microstation.AttachCellLibrary(libraryPath, MsdConversionMode.msdConversionModeNone);
            }
        }

        private static bool IsEqual(double a, double b)
        {
            // The tolerance is 0.1 degrees, so a rotation of 89.95 counts as 90.
            return System.Math.Abs(a - b) < 0.1;
        }

        public CellElement GetCellFromLibrary(SignPanel panel)
        {
            // Get the cell from the cache or from its attached cell library.
            CellElement cell = CellCache.GetCellElement(panel);
            if (cell == null)
            {
                Active.InfoMessage("GetCellFromLibrary: unable to find cellElement.", true);
                return null;
            }

            // Rotate panels, if necessary.
            if (panel.PanelRotation > 0)
            {
                // Find the center of the cell at the cell's origin.
                Point3d center = new Point3d()
                {
                    X = (cell.Range.High.X + cell.Range.Low.X) / 2,
                    Y = (cell.Range.High.Y + cell.Range.Low.Y) / 2,
                    Z = (cell.Range.High.Z + cell.Range.Low.Z) / 2,
                };

                // Rotate it by the panel rotation.
                cell.RotateAboutZ(ref center, Angle.DegreesToRadians(panel.PanelRotation));

                // When you move the cell's origin after it has been rotated, the rotation changes.
                // This code offsets the origin by the cell's y-length when rotated 90/270 degrees.
                if (IsEqual(panel.PanelRotation, 90) || IsEqual(panel.PanelRotation, 270))
                {
                    // These are the lengths of the range: a range from 2 to 6 gives 4.
                    double y = cell.Range.High.Y - cell.Range.Low.Y;
                    double x = cell.Range.High.X - cell.Range.Low.X;
                    if (y > x)
                    {
                        // Move it by the origin by the offset value.
                        Point3d offset = new Point3d { X = 0, Y = y, Z = 0 };
                        Transform3d offsetTransform = SignsApp.microstation.Transform3dFromPoint3d(offset);
                        cell.Transform(offsetTransform);
                    }
                }
            }

            // Move the rotated cell to the proper placement point.
            Transform3d placementAdjustmentMatrix = SignsApp.microstation.Transform3dFromPoint3d(panel.BlockPlacementPoint);
            // Placement is applied last, after the rotation and offset, so the cell ends at the
            // panel's placement point.
            cell.Transform(placementAdjustmentMatrix);

            return cell;
        }

        public void SetPanelLevel(ref CellElement cell, string state)
        {
            try
            {
                string levelName = SignsApp.appSettings.GetPanelLayer(state);
                // Levels.Find throws when the level is missing; the catch leaves the cell on its
                // current level.
                cell.Level = SignsApp.microstation.ActiveDesignFile.Levels.Find(levelName);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("EXCEPTION - SetPanelLevel [fails if level not found]: " + ex.Message);
            }
        }
    }
}
