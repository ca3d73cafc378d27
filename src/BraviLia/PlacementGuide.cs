/*
 * Places sign assemblies (panels) and sign posts as MicroStation cells. Each Draw method takes a
 * drawing mode: in any mode other than Normal it only redraws the cell as a preview. In Normal
 * mode it also adds the cell to the model, attaches item types and a station string, and sets a
 * graphic group. Cells are scaled and rotated about the model origin and only then moved to the
 * picked point, optionally offset toward the current alignment. Panels and posts share state
 * through SignsApp.Assembly2ConnectCell and TalsaNex, so a later post reuses the panel's graphic
 * group and DrawConnectorLine can join the two cells edge to edge.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.ECObjects.Instance;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using Bentley.CifNET.Formatting;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Common;
using View = Bentley.Interop.MicroStationDGN.View;
using Element = Bentley.DgnPlatformNET.Elements.Element;

namespace BraviLia
{
    public static partial class PlacementGuide
    {
        /// <summary>
        /// Evaluated once, when the class is first initialized, so it keeps the model that was
        /// active at that moment rather than following later model switches.
        /// </summary>
        internal static DgnModel m_activeModel = Session.Instance.GetActiveDgnModel();
        /// <summary>
        /// Also captured once at class initialization; GetStationFromPoint does not use it and
        /// calls GetMasterUnitsToMeters again on every call.
        /// </summary>
        internal static double m_defaultUnitsToMeters = FormatSettingsConstants.GetMasterUnitsToMeters();
        

        /// <summary>
        /// Template cell for panel placement; DrawSignPanelArray and DrawSignPanel clone it on
        /// every call, so the template itself is never transformed or added to the model.
        /// </summary>
        public static CellElement AssemblyCell
        {
            get;
            set;
        }

        /// <summary>
        /// Extension form of the copy: WriteElements is false, so the copy is not written to the
        /// file until a caller adds it, and annotation scaling is turned off so the copy keeps the
        /// template's size until the explicit scale transform is applied.
        /// </summary>
        public static Element Clone (this Element elementToCopy)
        {
            using (ElementCopyContext ctx = new ElementCopyContext(SignsApp.GetActiveDgnModel()))
                {
                    ctx.WriteElements = false;
                    ctx.DisableAnnotationScaling = true;
                    return ctx.DoCopy(elementToCopy);
                }
        }


    

        /// <summary>
        /// Same copy settings as Clone, but called as a plain static method instead of an
        /// extension.
        /// </summary>
        public static Element XClone (Element elementToCopy)
        {
            using (ElementCopyContext ctx = new ElementCopyContext(SignsApp.GetActiveDgnModel()))
            {
                ctx.WriteElements = false;
                ctx.DisableAnnotationScaling = true;
                return ctx.DoCopy(elementToCopy);
            }
        }

       
       
        //***********************************************************************************
        public static void DrawSignPanelArray(ref Point3d Point, View View, MsdDrawingMode DrawMode, Application oMSApp)
        {
            // Any exception in the placement steps is caught and logged, so a failed placement
            // leaves nothing thrown to the caller; steps already done, such as AddElement, are not
            // undone.
            try
            {
                //-------------scaling annotation----------------
                //---------------clone element----------
                CellElement newCell = AssemblyCell.Clone().AsCellElement();
                CellElement postCell = null;
                // Annotation scaling is switched on here so that PropagateAnnotationScale further
                // down has an active scale to apply.
                oMSApp.ActiveSettings.AnnotationScaleEnabled = true;
                //get the matrix from DSettings
                Matrix3d m = oMSApp.Matrix3dFromScale(TalsaNex.GetAnnoScale);
                
                // applying the matrx on the element{clone}
                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(ref m, oMSApp.Point3dZero()));
                //-------------scaling annotation---done-------------

                //------- rotate along the Plan view
                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                        oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), oMSApp.ActiveSettings.Angle),

                      oMSApp.Point3dZero() //instead of the center of cell .............
                      ));

                // The user angle setting is in degrees; for example 90 becomes π/2 radians.
                double newRotationAngle = Properties.Settings.Default.userAngle * (Math.PI / 180);

                // The picked point is converted to the .NET type because the alignment's
                // ProjectPointOnPerpendicular takes a DPoint3d; its result is converted back for
                // the COM transforms.
                DPoint3d givenPoint = ObjectUtility.ConvertComPointToNetPoint(Point);

                //***************logic of calculating the angle relative to the align only on X-Y**********
                Point3d closestPt = ObjectUtility.ConvertNetPointToComPoint(TalsaNex.CurrentAlignment.LinearGeometry.ProjectPointOnPerpendicular(givenPoint, 0.0001).Coordinates);
                //********************relative changed to array*************************** 
                if (Properties.Settings.Default.userRotation == "Relative" )
                {
                    // Relative mode adds the direction from the picked point to its projection on
                    // the alignment, minus π. Example: picked (0,0) and projection (0,10) give
                    // atan2(10,0) = π/2, so π/2 − π = −π/2 is added to the user angle.
                    double pointAngle = Math.Atan2(closestPt.Y - Point.Y, closestPt.X - Point.X);
                    newRotationAngle += pointAngle - Math.PI;
                }

                //***************logic of calculating the angle relative to the align only on X-Y**********
                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                   oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), newRotationAngle),

                 oMSApp.Point3dZero() //instead of the center of cell .............
                 ));

                // All rotations so far were about the model origin, so the move to the point must
                // come last; translating earlier would make the rotations swing the placed cell
                // around the origin.
                offSetPlacement(ref newCell, ref Point, oMSApp, ref closestPt);
                newCell.Redraw(DrawMode);


                // Any mode reaches this call, including preview redraws, because the return for
                // non-Normal modes comes after it.
                oMSApp.ActiveModelReference.PropagateAnnotationScale();

                // Everything below commits the cell, so it runs only for the Normal drawing mode;
                // preview redraws stop here.
                if (DrawMode != MsdDrawingMode.Normal) { return; }
                //update get the station 
                var dpoint = new DPoint3d(Point.X, Point.Y, Point.Z);
                // The station is taken from the picked point, not from the offset position the
                // cell was moved to.
                string station = PlacementGuide.GetStation(TalsaNex.CurrentAlignment, dpoint);
                // The cell is added before item types are attached and before its graphic group is
                // set; the graphic group change is saved later by Rewrite.
                oMSApp.ActiveModelReference.AddElement(newCell);
                SignsItemTypeLibrary.AttachAssemblyItemType(newCell, AlignmentUtility.CurrentAlignmentName);
                AttachPanelWithItemType(newCell,station);
                if (TalsaNex.CurAssembly.Combined)
                {
                    SignsItemTypeLibrary.AttachPostItemType(newCell,station, AlignmentUtility.CurrentAlignmentName);
                }

                // A fresh graphic group number is the default; it is replaced below when a post
                // already exists for the current assembly, so panel and post end up in one group.
                int graphicGroup = SignsApp.microstation.UpdateGraphicGroupNumber();

                // The post is looked up by assembly name; when none is found the panel keeps the
                // fresh group and no connector line is drawn.
                Element postElement = TalsaNex.FindPostFromAssemblyName(TalsaNex.CurAssembly.Name);
                if (postElement != null)
                {
                    Bentley.Interop.MicroStationDGN.Element element = SignsApp.microstation.ActiveModelReference
                        .GetElementByID64((long)postElement.ElementId);
                    // The post's graphic group is reused even if the element is not a cell, but a
                    // connector line is drawn only when it is a cell.
                    if (element.IsCellElement())
                    {
                        postCell = element.AsCellElement();
                    }

                    graphicGroup = element.GraphicGroup;
                }

                newCell.GraphicGroup = graphicGroup;
                // Rewrite saves the graphic group set after AddElement; without it the change
                // stays only on the in-memory element.
                newCell.Rewrite();
                // Stored so that a later post placement can take this panel's graphic group and
                // connect to it.
                SignsApp.Assembly2ConnectCell = newCell;
                if (postCell != null)
                {
                    DrawConnectorLine(SignsApp.Assembly2ConnectCell, postCell,
                    TalsaNex.CurAssembly.Name, false, graphicGroup);
                }


                //***************************************
            }
            catch (Exception exc)
            {
                LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Moves the cell by translation only, so it must run after the cell has been rotated about
        /// the origin. When the feedback setting is on, the target is the point at userOffSet along
        /// the line from the alignment projection toward the picked point. Example: projection
        /// (0,0), picked (0,10), offset 3 gives (0,3). Otherwise the target is the picked point.
        /// </summary>
        public static void offSetPlacement(ref CellElement oCell, ref Point3d Point, Application oMSApp, ref Point3d closestPt)
        {
            Transform3d t;
            if (Properties.Settings.Default.userFeedBackChkBox)

            {
                 // PointAtDistance measures from the line's start, which is closestPt, so the
                 // offset is measured from the alignment outward.
                 var pt = oMSApp.CreateLineElement2(null, ref closestPt, ref Point).PointAtDistance(Properties.Settings.Default.userOffSet);
                t = oMSApp.Transform3dFromPoint3d(ref pt);

            }
            else
            {
                t = oMSApp.Transform3dFromPoint3d(ref Point);

            }
            oCell.Transform(t);
        }


        /// <summary>
        /// Places a panel without reference to the alignment: scaled and rotated about the origin,
        /// then turned to match the view and moved to the picked point. In Normal mode the assembly
        /// and panel item types are attached with empty alignment name and station; a station is
        /// computed only for combined assemblies, which also get a post item type.
        /// </summary>
        public static void DrawSignPanel(ref Point3d Point, View View, MsdDrawingMode DrawMode, Application oMSApp)
        {
            try
            {

                //-------------scaling annotation----------------
                //---------------clone element----------
                CellElement newCell = AssemblyCell.Clone().AsCellElement();

                //get the matrix from DSettings
                Matrix3d m = oMSApp.Matrix3dFromScale(TalsaNex.GetAnnoScale);
                // applying the matrx on the element{clone}
                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                    ref m, oMSApp.Point3dZero()));
                //-------------scaling annotation---done-------------

                //------- rotate along the Plan view
                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                    oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), oMSApp.ActiveSettings.Angle),

                  oMSApp.Point3dZero() //instead of the center of cell .............
                  ));
                //------------------------------------------------------------
                if (Properties.Settings.Default.userRotation == "Absolute")
                {
                    // Only Absolute mode applies the user angle here; there is no Relative branch
                    // in this method, so any other setting value leaves only the active angle and
                    // the view rotation.
                    double newRotationAngle = Properties.Settings.Default.userAngle * (System.Math.PI / 180);
                    newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                        oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), newRotationAngle),

                       oMSApp.Point3dZero() //instead of the center of cell .............
                       ));
                }
                // Applying the view rotation after the plan rotations keeps the cell's orientation
                // consistent with the view it was placed in; the translation to the point must
                // still follow.
                newCell.Transform(Transforms.ViewRotation(View));
                newCell.Transform(oMSApp.Transform3dFromPoint3d(ref Point));
               

                newCell.Redraw(DrawMode);
                //***************************************
                if (DrawMode == MsdDrawingMode.Normal)
                {
                    oMSApp.ActiveModelReference.AddElement(newCell);

                    SignsItemTypeLibrary.AttachAssemblyItemType(newCell, "");
                    AttachPanelWithItemType(newCell,"");
                    if (TalsaNex.CurAssembly.Combined)
                    {
                        //update get the station 
                        var dpoint = new DPoint3d(Point.X, Point.Y, Point.Z);
                        string station = PlacementGuide.GetStation(TalsaNex.CurrentAlignment, dpoint);
                        SignsItemTypeLibrary.AttachPostItemType(newCell,station, AlignmentUtility.CurrentAlignmentName);
                    }

                    int graphicGroup = SignsApp.microstation.UpdateGraphicGroupNumber();
                    Element postElement = TalsaNex.FindPostFromAssemblyName(TalsaNex.CurAssembly.Name);
                    if (postElement != null)
                    {
                        // Unlike DrawSignPanelArray, only the post's graphic group is reused here;
                        // no connector line is drawn from this method.
                        graphicGroup = SignsApp.microstation.ActiveModelReference
                            .GetElementByID64((long)postElement.ElementId).GraphicGroup;
                    }
                    

                    newCell.GraphicGroup = graphicGroup;
                    newCell.Rewrite();
                    // Saved for a later post placement, which reads its graphic group and uses it
                    // as a connector end.
                    SignsApp.Assembly2ConnectCell = newCell;
                }
            }
            catch (Exception exc)
            {
                LogUtility.LogEx(exc);
            }
        }


        /// <summary>
        /// Stores CurrentAlignmentElementId, cast to int, as a long at offset 0 of a new data block
        /// and attaches it to the cell under TalsaNex.AttributeId, linking the post cell to its
        /// alignment.
        /// </summary>
        private static void SetAlignmentID (CellElement cell)
        {
            var dataBlock = (DataBlock) Utilities.ComApp.CreateObjectInMicroStation("MicroStationDGN.DataBlock");
            dataBlock.Offset = 0;
            var value = (int) TalsaNex.CurrentAlignmentElementId;
            dataBlock.CopyLong(ref value, true);
            cell.AddUserAttributeData(TalsaNex.AttributeId, dataBlock);
        }


        /// <summary>
        /// The preview line runs from the picked point to its projection on the alignment and goes
        /// on the jig level named in settings.
        /// </summary>
        public static LineElement GetJigLine(Application oMSApp, Point3d projectionPoint, Point3d point)
        {
            LineElement line = oMSApp.CreateLineElement2(null, ref point, ref projectionPoint);
            line.Level = DrawingLevels.LevelFromName(Properties.Settings.Default.userLabelJigLayer);

            return line;
        }

        /// <summary>
        /// Builds the post label preview: the label is turned to the view rotation first and then
        /// moved to the point, because rotating after the move would swing it around the origin. It
        /// takes its colour from the jig level.
        /// </summary>
        static TextNodeElement GetJigLabel(Point3d point, View view)
        {
            TextNodeElement textNodeElement = new DrawSignPostLabel().TextNodeElement;

            Transform3d jigView= Transforms.ViewRotation(view);
            textNodeElement.Transform(jigView);

           Transform3d jigPoint = SignsApp.microstation.Transform3dFromPoint3d(ref point);
            textNodeElement.Transform(jigPoint);
            Level jigLevel = DrawingLevels.LevelFromName(Properties.Settings.Default.userLabelJigLayer);
            textNodeElement.Color = jigLevel.ElementColor;
            return textNodeElement;
        }

        /// <summary>
        /// A post can be drawn only when there is a current assembly, it has a post, and the post
        /// block library setting names a file that exists; any failed check returns false.
        /// </summary>
        private static bool IsPostAlignmentDrawable()
        {
            if (TalsaNex.CurAssembly == null) { return false; }
            if (TalsaNex.CurAssembly.Post == null) { return false; }
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.userPostBlockLib)) { return false; }
            if (!File.Exists(Properties.Settings.Default.userPostBlockLib)) { return false; }
           
            return true;
        }

        /// <summary>
        /// Places a post relative to the current alignment. Modify events are switched off for the
        /// whole placement so that adding and rewriting the cell does not trigger them. Every early
        /// return switches them back on, and the final line does so after the catch as well.
        /// </summary>
        public static void DrawPostAlignment(ref Point3d Point, View View, MsdDrawingMode DrawMode, Application oMSApp)
        {
           
            SignsApp.ModifyEventEnabled = false;

            try
            {
                if (!IsPostAlignmentDrawable())
                {
                    SignsApp.ModifyEventEnabled = true;
                    return;
                }
                SignPost p = TalsaNex.CurAssembly.Post;

                // The post cell comes from CellCache rather than from the cell library; a null
                // result ends the placement without drawing anything.
                CellElement newCell = CellCache.GetCellElement(p);
                if (newCell == null)
                {
                    SignsApp.ModifyEventEnabled = true;
                    return;
                }

                // A failure to find or set the post layer is only logged, so the post is still
                // placed on whatever level the cell already has.
                try
                {
                    string layername = SignsApp.appSettings.GetPostLayer(p.State);
                    newCell.Level = SignsApp.microstation.ActiveDesignFile.Levels.Find(layername);
                }
                catch (Exception e)
                {
                    LogUtility.LogEx(e);
                }

                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                 oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), oMSApp.ActiveSettings.Angle),
                  oMSApp.Point3dZero() //instead of the center of cell .............
                  ));

                // The post's base angle is the user angle minus a quarter turn. Example: a user
                // angle of 90 degrees gives π/2 − π/2 = 0.
                double newAngle = Properties.Settings.Default.userAngle * (System.Math.PI / 180) - System.Math.PI / 2.0;

                //***********************relative angle*********
                //***********************relative angle*********
               
                Point3d placedPoint = Point;
                DPoint3d givenPoint = ObjectUtility.ConvertComPointToNetPoint(Point);
                LinearPoint closestDPt = TalsaNex.CurrentAlignment.LinearGeometry.ProjectPointOnPerpendicular(givenPoint, 0.0001);
                // placedPoint and closestPt hold the same projected coordinates; placedPoint also
                // serves as the far end of the preview line.
                placedPoint = ObjectUtility.ConvertNetPointToComPoint(closestDPt.Coordinates);
                Point3d closestPt = ObjectUtility.ConvertNetPointToComPoint(closestDPt.Coordinates);
                
                if (Properties.Settings.Default.userRotation == "Relative")
                {
                    // Same relative rule as for panels: the direction from the picked point to its
                    // projection, minus π, is added to the angle.
                    double pointAngle = System.Math.Atan2(placedPoint.Y - Point.Y, placedPoint.X - Point.X);
                    newAngle += pointAngle - Math.PI;
                }
                //***********************relative angle*********
                //***********************relative angle*********
               //***********************relative angle*********

                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                  oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), newAngle),
                 oMSApp.Point3dZero() //instead of the center of cell .............
                 ));
       


                // The rotations above were about the origin, so the translation must come after
                // them.
                offSetPlacement(ref newCell, ref Point, oMSApp, ref closestPt);
                
                //***********************************
                var dpoint = new DPoint3d(Point.X, Point.Y, Point.Z);
                // The station is computed in both preview and Normal modes because the preview
                // label shows it.
                string station = PlacementGuide.GetStation(TalsaNex.CurrentAlignment, dpoint);

                //************************************
                newCell.Redraw(DrawMode);

                if (DrawMode != MsdDrawingMode.Normal)
                {
                    //** JIG
                    GetJigLine(oMSApp, placedPoint, Point).Redraw(DrawMode);

                    // The label reads these shared values when it is built, so they must be set
                    // before GetJigLabel.
                    TalsaNex.PostLabelPayItem = p.PayName;
                    // The label reads these shared values when it is built, so they must be set
                    // before GetJigLabel.
                    TalsaNex.PostLabelState = p.State;
                    TalsaNex.PostLabelStation = station;
                    GetJigLabel(Point, View).Redraw(DrawMode);
                }

                if (DrawMode == MsdDrawingMode.Normal)
                {
                    oMSApp.ActiveModelReference.AddElement(newCell);
                    SignsItemTypeLibrary.AttachPostItemType(newCell,station, AlignmentUtility.CurrentAlignmentName);
                   
                    // The post joins the panel's graphic group when a panel was placed earlier;
                    // otherwise it keeps the fresh number.
                    int graphicGroup = SignsApp.microstation.UpdateGraphicGroupNumber();

                    if (SignsApp.Assembly2ConnectCell != null)
                    {
                        graphicGroup = SignsApp.Assembly2ConnectCell.GraphicGroup;
                    }

                    newCell.GraphicGroup = graphicGroup;
                    // The alignment link is written before Rewrite, so it is saved together with
                    // the graphic group.
                    SetAlignmentID(newCell);
                    newCell.Rewrite();
                    if (Properties.Settings.Default.userConnectOnPlace &&
                        SignsApp.Assembly2ConnectCell != null)
                    {
                        DrawConnectorLine(SignsApp.Assembly2ConnectCell, newCell, TalsaNex.CurAssembly.Name, false, graphicGroup);
                    }

                    //sets the postCell element as a SignPostItemType
                    PostItemType signPostItemType = new PostItemType(newCell);
                    // When no panel is waiting to be connected and the post carries a valid item
                    // type, the post is used to import an assembly.
                    if (signPostItemType.IsValid && SignsApp.Assembly2ConnectCell == null)
                    {
                        TalsaNex.ImportAssembly(signPostItemType);
                    }
                   // Clearing the flag ends the placement command state after a committed post.
                   TalsaNex.IsPlacementCmd = false;
                }
               

                
                //***************************************
            }

            catch (Exception exc)
            {
                LogUtility.LogEx(exc);
            }
            SignsApp.ModifyEventEnabled = true;
        }

        /// <summary>
        /// Places a post without reference to the alignment: the cell comes from the attached post
        /// cell library by block name, is rotated like a panel in DrawSignPanel, turned to the view
        /// and moved to the point. In Normal mode it gets a post item type with empty station and
        /// alignment name.
        /// </summary>
        public static void DrawSignPosts(ref Point3d Point, View View, MsdDrawingMode DrawMode, Application oMSApp)
        {
            try
            {

                if (TalsaNex.CurAssembly == null) { return; }
                if (TalsaNex.CurAssembly.Post == null) { return; }

                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.userPostBlockLib)) { return; }

                SignPost p = TalsaNex.CurAssembly.Post;

                CellElement newCell = null;

                string lib = Properties.Settings.Default.userPostBlockLib;
                if (!File.Exists(lib)) { return; }
                // The library must be attached before CreateCellElement3 so that the block name
                // can be found in it.
                oMSApp.AttachCellLibrary(lib, MsdConversionMode.MsdConversionModeByFileName);

                newCell = oMSApp.CreateCellElement3(p.BlockName, oMSApp.Point3dZero(), true);
                try
                {
                    string layername = SignsApp.appSettings.GetPostLayer(p.State);
                    newCell.Level = SignsApp.microstation.ActiveDesignFile.Levels.Find(layername);
                }
                catch (Exception e)
                {
                    LogUtility.LogEx(e);
                }
                newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                    oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), oMSApp.ActiveSettings.Angle),

                  oMSApp.Point3dZero() //instead of the center of cell .............
                  ));

                if (Properties.Settings.Default.userRotation == "Absolute")
                {
                    double newAngle = Properties.Settings.Default.userAngle * (System.Math.PI / 180);
                    newCell.Transform(oMSApp.Transform3dFromMatrix3dAndFixedPoint3d(
                        oMSApp.Matrix3dFromVectorAndRotationAngle(oMSApp.Point3dFromXYZ(0, 0, 1), newAngle),

                       oMSApp.Point3dZero() //instead of the center of cell .............
                       ));
                }
                newCell.Transform(Transforms.ViewRotation(View));
                newCell.Transform(oMSApp.Transform3dFromPoint3d(ref Point));

                newCell.Redraw(DrawMode);
                //***************************************
                if (DrawMode == MsdDrawingMode.Normal)
                {
                    oMSApp.ActiveModelReference.AddElement(newCell);
                    SignsItemTypeLibrary.AttachPostItemType(newCell,"","");
                   

                    int graphicGroup = SignsApp.microstation.UpdateGraphicGroupNumber();
                    if (SignsApp.Assembly2ConnectCell != null)
                    {
                        graphicGroup = 
                            SignsApp.Assembly2ConnectCell.GraphicGroup;
                    }
                    newCell.GraphicGroup = graphicGroup;
                    newCell.Rewrite();
                    // Assembly2ConnectCell may be null here; DrawConnectorLine then returns
                    // without drawing anything.
                    if (Properties.Settings.Default.userConnectOnPlace)
                    { 
                        DrawConnectorLine(SignsApp.Assembly2ConnectCell, newCell, 
                            TalsaNex.CurAssembly.Name, false,graphicGroup);
                    }
                    TalsaNex.IsPlacementCmd = false;
                }
            }
            catch (Exception exc)
            {
                LogUtility.LogEx(exc);
            }
        }

        // answer is in radians (basically the angle between the line p to 
        // the tangent point on the arc   
        private static double RotationAngleFromLine(LineElement oLine,
            Point3d p, Point3d Point, Application oMSApp, bool isPost)
        {
            try
            {
                // Direction of the line in the XY plane in radians; Z is ignored.
                double angle = System.Math.Atan2(oLine.EndPoint.Y - oLine.StartPoint.Y, oLine.EndPoint.X - oLine.StartPoint.X);

                if (isPost)
                {
                    angle = -angle - Math.PI;
                }
                else
                {
                    // For a panel the angle becomes π/2 minus the line direction. Example: a line
                    // along +X (angle 0) gives π/2, and the result is then negated to −π/2 unless
                    // the cross product test adds π first.
                    angle = Math.PI / 2 - angle;
                }

                Point3d v1 = oMSApp.Point3dSubtract(ref p, ref Point);
                Point3d v2 = oMSApp.Point3dSubtract(ref p, oLine.EndPoint);

                // The sign of the XY cross product of p − Point and p − line end tells which side
                // of p the points lie on; a negative value turns the result by a half turn.
                if (oMSApp.Point3dCrossProductXY(ref v1, ref v2) < 0.0)
                {
                    angle += Math.PI;
                }
                return -1.0 * angle;
            }
            catch (Exception exc)
            {
                LogUtility.LogEx(exc);
            }
            // Reached only after an exception has been logged, so the caller gets 0 rather than an
            // error.
            return 0.0;
        }

        /// <summary>
        /// Builds a line from p to Point and returns its XY direction in radians, turned back a
        /// quarter turn for posts, with the same cross product test as RotationAngleFromLine;
        /// returns 0 after a logged exception.
        /// </summary>
        private static double RotationFromProjectionsAndPoint(Point3d p, Point3d Point, bool isPost)
        {
            try
            {
                Application oMSApp = SignsApp.microstation;
                LineElement line = oMSApp.CreateLineElement2(null, ref p, ref Point);
                double angle = System.Math.Atan2(line.EndPoint.Y - line.StartPoint.Y, line.EndPoint.X - line.StartPoint.X);

                if (isPost)
                {
                    angle -= Math.PI / 2.0;
                }

                Point3d v1 = oMSApp.Point3dSubtract(ref p, ref Point);
                Point3d v2 = oMSApp.Point3dSubtract(ref p, line.EndPoint);

                if (oMSApp.Point3dCrossProductXY(ref v1, ref v2) < 0.0)
                {
                    angle += Math.PI;
                }
                return angle;
            }
            catch (Exception exc)
            {
                LogUtility.LogEx(exc);
            }
            return 0.0;
        }

        private static Point3d GetSPFromArc(CircularArc carc, Application oMSApp)
        {
            LinearPoint p = carc.StartPoint;
            return oMSApp.Point3dFromXYZ(p.Coordinates.X, p.Coordinates.Y, p.Coordinates.Z);
        }

        private static Point3d GetEPFromArc(CircularArc carc, Application oMSApp)
        {
            LinearPoint p = carc.EndPoint;
            return oMSApp.Point3dFromXYZ(p.Coordinates.X, p.Coordinates.Y, p.Coordinates.Z);
        }

        private static Point3d GetMidPtFromArc(CircularArc carc, Application oMSApp)
        {
            // Takes the point at half the arc's length with zero offset, so it lies on the arc
            // itself, not at the chord midpoint.
            LinearPoint p = carc.GetPointAtDistanceOffset(0.50 * carc.Length, 0.0);
            return oMSApp.Point3dFromXYZ(p.Coordinates.X,
                p.Coordinates.Y, p.Coordinates.Z);
        }

        /// <summary>
        /// convert a point in UOR units to master units
        /// based on active design file scale
        /// </summary>
        public static DPoint3d FromUor(this DPoint3d p)
        {
            // Subtracts the model's global origin and then divides by UOR per master unit.
            // Example: UorPerMaster 10000 with origin (0,0,0) turns (25000, 0, 0) into (2.5, 0,
            // 0).
            ModelInfo info = Session.Instance.GetActiveDgnModel().GetModelInfo();
            double scale = info.UorPerMaster;
            DPoint3d pt = info.GlobalOrigin;

            return new DPoint3d(
                (p.X - pt.X) / scale,
                (p.Y - pt.Y) / scale,
                (p.Z - pt.Z) / scale);
        }
       
        /// <summary>
        /// convert a point in master units to UOR units
        /// based on active design file scale
        /// </summary>
        public static DPoint3d ToUor(this DPoint3d p)
        {
            // Like FromUor, this reads the active model at each call.
            ModelInfo info = Session.Instance.GetActiveDgnModel().GetModelInfo();
            // Inverse of FromUor: multiply by UOR per master unit, then add the global origin, so
            // ToUor(FromUor(p)) returns p for the same model.
            double scale = info.UorPerMaster;
            DPoint3d pt = info.GlobalOrigin;

            return new DPoint3d(
                p.X * scale + pt.X,
                p.Y * scale + pt.Y,
                p.Z * scale + pt.Z);
      
        }

        /// <summary>
        /// Returns an empty string for a null alignment. Otherwise the point is converted with
        /// ConvertNetPointMastertoMeter before projection, because the alignment geometry is
        /// projected in those units, and GetStationFromPoint divides the distance along back into
        /// master units.
        /// </summary>
        public static string GetStation(Alignment alignment, DPoint3d point)
        {
            using (TimerManager.CreateTimer("PlacementGuide.GetStation"))
            {
                if (alignment == null) { return string.Empty; }

                DPoint3d pt = ObjectUtility.ConvertNetPointMastertoMeter(point);
                LinearPoint lp = alignment.LinearGeometry.ProjectPointOnPerpendicular(pt, 0.0001);
                return GetStationFromPoint(alignment, lp);
            }   
        }

        /// <summary>
        /// The station of a point projected on the alignment: its distance along, in master units,
        /// written as hundreds "+" the rest ("12+34.56"), with the decimals the settings give.
        /// </summary>
        private static string GetStationFromPoint(Alignment alignment, LinearPoint point)
        {
            // Negative precision values are clamped to zero decimals here.
            int decimals = Math.Max(0, StationPrecision);
            // Example with master units in meters and 2 decimals: a distance along of 1234.567
            // rounds to 1234.57; 1234.57 / 100 floors to 12 hundreds and leaves 34.57, which the
            // "00.00" format keeps, giving "12+34.57".
            double distance = Math.Round(point.DistanceAlong / FormatSettingsConstants.GetMasterUnitsToMeters(), decimals);
            double hundreds = Math.Floor(distance / 100);
            // The rest is padded to two integer digits, so 1203.5 with 1 decimal prints as
            // "12+03.5".
            return hundreds + "+" + (distance - hundreds * 100).ToString(decimals > 0 ? "00." + new string('0', decimals) : "00");
        }

        /// <summary>
        /// Number of decimals taken from the length of the trimmed precision setting: a length of 1
        /// gives 0 decimals, and any other length gives length minus 2. For example, "0.000"
        /// (length 5) gives 3, and an empty setting gives −2, which GetStationFromPoint clamps to
        /// 0.
        /// </summary>
        private static int StationPrecision
        {
            get
            {
                LogUtility.LogError("station precision = "+Properties.Settings.Default.userStationPrecision.Trim().Length.ToString());
                if(Properties.Settings.Default.userStationPrecision.Trim().Length == 1){ return 0; }
                return Properties.Settings.Default.userStationPrecision.Trim().Length -2;
            }
        }
    

        /// <summary>
        /// Reads a string from the first user data block stored under TalsaNex.AttributeId; returns
        /// an empty string when the cell has none.
        /// </summary>
        private static string GetLocation(CellElement cell)
        {
            string location = "";
            DataBlock[] blocks = cell.GetUserAttributeData(TalsaNex.AttributeId);
            if (blocks != null)
            {
                blocks[0].CopyString(ref location, false);
            }
            return location;
        }

        /// <summary>
        /// Writes each property's access string with its index to the log; the two true arguments
        /// are passed to GetEnumerator unchanged.
        /// </summary>
        private static void LogPropertyNames(IDgnECInstance ecInstance)
        {
            IEnumerator<IECPropertyValue> props = ecInstance.GetEnumerator(true, true);
            int i = 0;
            while (props.MoveNext())
            {
                LogUtility.LogError(string.Format("property[{0}] = {1}", i, props.Current.AccessString));
                i++;
            }
        }

        /// <summary>
        /// Sets the value and saves it only when the property exists; an unknown name does nothing
        /// and raises no error.
        /// </summary>
        private static void SetPropertyValue(IDgnECInstance ecInstance, string name, string value)
        {
            IECPropertyValue propVal = ecInstance.GetPropertyValue(name);
            if (propVal != null)
            {
                propVal.StringValue = value;
                ecInstance.WriteChanges();
            }
        }

        /// <summary>
        /// Each sub-element of the assembly cell that is itself a cell is treated as a panel and
        /// gets a panel item type with the current assembly name and the given station; non-cell
        /// sub-elements are skipped.
        /// </summary>
        private static void AttachPanelWithItemType(CellElement assemblyCell, string station)
        {
            ElementEnumerator enumerator = assemblyCell.GetSubElements();
            enumerator.Reset();
            while (enumerator.MoveNext())
            {
                Bentley.Interop.MicroStationDGN.Element e = enumerator.Current;
                if (e.IsCellElement())
                {
                    PanelItemType pit = new PanelItemType(e);
                    pit.Attach(TalsaNex.CurAssembly.Name, station);
                }
            }
        }

        /// <summary>
        /// Joins the XY centres of the two cells' ranges, from the post to the assembly; Z is left
        /// at its default of 0 because only X and Y are set.
        /// </summary>
        private static LineElement ConstructTempLine(
            CellElement assemblyCellElement, CellElement postCellElement)
        {
            Point3d postCenter = new Point3d {X =
                (postCellElement.Range.High.X + postCellElement.Range.Low.X) / 2.0, Y =
                (postCellElement.Range.High.Y + postCellElement.Range.Low.Y) / 2.0};
            Point3d assemblyCenter = new Point3d { X =
                (assemblyCellElement.Range.High.X + assemblyCellElement.Range.Low.X) / 2.0, Y =
                (assemblyCellElement.Range.High.Y + assemblyCellElement.Range.Low.Y) / 2.0};
            return SignsApp.microstation.CreateLineElement2(null, ref postCenter, ref assemblyCenter);
        }

        public static double GetAssemblyRotation(CellElement assemblyCellElement)
        {
            Matrix3d m = assemblyCellElement.Rotation;
            double angle = 0.0;
            
            // Matrix3dIsXYRotation writes the rotation about Z into angle; the half turn is then
            // subtracted from it.
            SignsApp.microstation.Matrix3dIsXYRotation(ref m, ref angle);
            angle -= Math.PI;
            return angle;
        }


        // only works with point aligned signs and not with curved
        public static ShapeElement GetRangeShape(CellElement cellElement)
        {
            // Builds the cell's outline as a rectangle that follows its rotation: a copy is turned
            // back by the assembly rotation about the range centre, its axis-aligned range gives
            // five corner points, closed by repeating the first, and the shape is turned forward
            // by the same angle.
            Matrix3d m = cellElement.Rotation;

            Point3d cellCenter = new Point3d
            {
                X = (cellElement.Range.High.X + cellElement.Range.Low.X) / 2.0,
                Y = (cellElement.Range.High.Y + cellElement.Range.Low.Y) / 2.0
            };

           double angle = GetAssemblyRotation(cellElement);

            // Working on a copy leaves the caller's cell unrotated; the copy is never added to the
            // model.
            CellElement toBeShrunken = cellElement.Clone().AsCellElement();

            toBeShrunken.RotateAboutZ(ref cellCenter, -angle);

            List<Point3d> points = new List<Point3d>();
            points.Add(toBeShrunken.Range.Low);
            Point3d si = toBeShrunken.Range.Low;
            si.Y = toBeShrunken.Range.High.Y;
            points.Add(si);
            points.Add(toBeShrunken.Range.High);
            si = toBeShrunken.Range.Low;
            si.X = toBeShrunken.Range.High.X;
            points.Add(si);
            points.Add(toBeShrunken.Range.Low);

            

            ShapeElement shape =
                SignsApp.microstation.CreateShapeElement1(null, points.ToArray(), MsdFillMode.NotFilled);

            toBeShrunken.RotateAboutZ(ref cellCenter, angle);
            shape.RotateAboutZ(ref cellCenter, angle);

            return shape;
        }

        /// <summary>
        /// Draws a connector between an assembly cell and a post cell. Both cells must be non-null,
        /// or nothing happens. The centre-to-centre line is cut at each cell's range shape, so the
        /// drawn line runs from edge to edge. If either shape does not meet the line, no connector
        /// is drawn. The line is added to the model, tagged with both cells' instance ids, and
        /// given the shared graphic group.
        /// </summary>
        public static void DrawConnectorLine(CellElement assemblyCellElement,
            CellElement postCellElement, string assemblyName, bool fromLocate, int graphicGroup)
        {
            if (assemblyCellElement == null || postCellElement == null)
            {
                return;
            }
            LineElement l = ConstructTempLine(assemblyCellElement, postCellElement);
            ShapeElement s1 = GetRangeShape(assemblyCellElement);
            ShapeElement s2 = GetRangeShape(postCellElement);
            // Only the first intersection point is used on each shape; with a centre-to-centre
            // line, each boundary is normally crossed once between the two centres.
            Point3d[] p1 = s1.GetIntersectionPoints(l, SignsApp.microstation.Matrix3dIdentity());
            if (p1.Count() == 0)
            {
                return;
            }
            Point3d p1a = p1[0];
            Point3d[] p2 = s2.GetIntersectionPoints(l, SignsApp.microstation.Matrix3dIdentity());
            if (p2.Count() == 0)
            {
                return;
            }
            Point3d p2a = p2[0];
            LineElement line = SignsApp.microstation.CreateLineElement2(null, ref p1a, ref p2a);
            line.Level = DrawingLevels.LevelFromName(Properties.Settings.Default.userConnectorLayer);
            line.Redraw(MsdDrawingMode.Normal);
            SignsApp.microstation.ActiveModelReference.AddElement(line);
            string assemblyInstanceId = ElementUtility.GetElementInstanceId(assemblyCellElement);
            string postInstanceId = ElementUtility.GetElementInstanceId(postCellElement);
            SignsItemTypeLibrary.AttachConnectorItemType(line, assemblyName, assemblyInstanceId, postInstanceId);
          
            // The graphic group is set after AddElement, so Rewrite is needed to save it.
            line.GraphicGroup = graphicGroup;
            line.Rewrite();
            // When the connection started from a locate action, a new DrawConnector locate command
            // is started so the user can connect another pair.
            if (fromLocate)
            {
                SignsApp.microstation.CommandState.StartLocate(new DrawConnector());
            }

        }
    }
}
