/*
 * Tool that draws a connector line between two picked cells, trimmed to the edges of their range
 * boxes. The first data point on a cell stores it as cell1. The second builds for each cell a
 * closed rectangle from its element range, rotated by the cell's orientation about the range
 * centre. It then intersects, in XY, the line between the two snap origins with each rectangle and
 * adds the line between the intersection points to the active model. datapointcount carries the
 * pick state between calls, and OnRestartTool installs a new instance.
 */
using Bentley.DgnPlatformNET.Elements;
using System;

namespace BraviLia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Bentley.DgnPlatformNET;
    using Bentley.DgnPlatformNET.Elements;
    using Bentley.GeometryNET;
    using Bentley.Interop.MicroStationDGN;
    using Bentley.MstnPlatformNET;
    using Element = Bentley.DgnPlatformNET.Elements.Element;
    using LineElement = Bentley.DgnPlatformNET.Elements.LineElement;
    using ShapeElement = Bentley.DgnPlatformNET.Elements.ShapeElement;

    class DrawConnectorNew : Bentley.DgnPlatformNET.DgnElementSetTool
    {
        /// <summary>
        /// 0 before a pick, 1 after a first cell is held; reaching 2 triggers the drawing and is
        /// reset to 0 at the end of OnDataButton.
        /// </summary>
        int datapointcount = 0;
        Bentley.DgnPlatformNET.Elements.CellHeaderElement cell1;
        Bentley.DgnPlatformNET.Elements.CellHeaderElement cell2;

        /// <summary>
        /// Reused for each intersection count message below; only BriefMessage changes between
        /// outputs.
        /// </summary>
        NotifyMessageDetails details = new NotifyMessageDetails(Bentley.DgnPlatformNET.OutputMessagePriority.Info, "", "", Bentley.DgnPlatformNET.NotifyTextAttributes.None, Bentley.DgnPlatformNET.OutputMessageAlert.None);

        /// <summary>
        /// Private so the tool is only created through InstallNewInstance; the prompt and command
        /// name are shown as soon as it is built.
        /// </summary>
        private DrawConnectorNew()
        {
            NotificationManager.OutputPrompt("Select First Cell");
            SignsApp.microstation.ShowCommand("Connector");
            
        }

        protected override bool OnDataButton(DgnButtonEvent ev)
        {
            // Locates one element at the data point; a miss returns null and falls through to the
            // reset at the end.
            DisplayPath hp = DoLocate(ev, true, 1);
            if (hp != null)
            {
                Element el = hp.GetHeadElement();
                // Only the head element is tested, so a pick on a cell's component counts as the
                // cell; other elements fall through and reset the count.
                if (el is CellHeaderElement)
                {
                    datapointcount += 1;
                    if (datapointcount == 1)
                    {

                        cell1 = el as CellHeaderElement;
                        NotificationManager.OutputPrompt("Select 2nd Cell");
                        // Returning false keeps the count at 1 so the next cell pick becomes
                        // cell2.
                        return false;
                    }
                    else
                    {
                        DRange3d erange;
                        erange = new DRange3d();
                        Bentley.GeometryNET.DMatrix3d emat = Bentley.GeometryNET.DMatrix3d.Identity;
                        CellQuery cq = cell1.AsCellQuery();
                        cq.CalcElementRange(out erange);
                        cq.GetOrientation(out emat);
                        Bentley.GeometryNET.DPoint3d cc = new DPoint3d(0, 0, 0);
                        Bentley.GeometryNET.DPoint3d corner = new DPoint3d(0, 0, 0);
                        List<DPoint3d> dpts = new List<DPoint3d>();
                        // The five points trace the range rectangle and close it by repeating Low;
                        // e.g. Low (0,0,0) and High (4,2,1) give (0,0,0), (0,2,0), (4,2,1),
                        // (4,0,0), (0,0,0). The two built corners keep Low.Z while High keeps
                        // High.Z.
                        dpts.Add(erange.Low);
                        corner = erange.Low;
                        corner.Y = erange.High.Y;
                        dpts.Add(corner);
                        dpts.Add(erange.High);
                        corner = erange.Low;
                        corner.X = erange.High.X;
                        dpts.Add(corner);
                        dpts.Add(erange.Low);

                        DSegment3d diagonal = new DSegment3d(erange.Low, erange.High);

                        // This line is only used to find the range midpoint at fraction 0.5, here
                        // (2,1,0.5) for the example above; it is never added to the model.
                        LineElement le = new LineElement(SignsApp.GetActiveDgnModel(), null, diagonal);
                        le.GetCurveVector().GetPrimitive(0).FractionToPoint(.5, out cc);

                        // The box shape is likewise never added; it exists only for the
                        // intersection below.
                        ShapeElement shp = new ShapeElement(SignsApp.GetActiveDgnModel(), null, dpts.ToArray());

                        // Rotates the box by the cell's orientation about the range midpoint, so
                        // the box stays on the cell.
                        TransformInfo tf = new TransformInfo(DTransform3d.FromMatrixAndFixedPoint(emat, cc));

                        shp.ApplyTransform(tf);

                        cell2 = el as CellHeaderElement;
                        DRange3d erange2;
                        erange2 = new DRange3d();
                        Bentley.GeometryNET.DMatrix3d emat2 = Bentley.GeometryNET.DMatrix3d.Identity;
                        CellQuery cq2 = cell2.AsCellQuery();
                        cq2.CalcElementRange(out erange2);
                        cq2.GetOrientation(out emat2);

                        dpts.Clear();
                        dpts.Add(erange2.Low);
                        corner = erange2.Low;
                        corner.Y = erange2.High.Y;
                        dpts.Add(corner);
                        dpts.Add(erange2.High);
                        corner = erange2.Low;
                        corner.X = erange2.High.X;
                        dpts.Add(corner);
                        dpts.Add(erange2.Low);

                        diagonal = new DSegment3d(erange2.Low, erange2.High);

                        le = new LineElement(SignsApp.GetActiveDgnModel(), null, diagonal);
                        le.GetCurveVector().GetPrimitive(0).FractionToPoint(.5, out cc);


                        ShapeElement shp2 = new ShapeElement(SignsApp.GetActiveDgnModel(), null, dpts.ToArray());

                        TransformInfo tf2 = new TransformInfo(DTransform3d.FromMatrixAndFixedPoint(emat2, cc));

                        shp2.ApplyTransform(tf2);

                        Bentley.GeometryNET.DPoint3d origin1 = new Bentley.GeometryNET.DPoint3d(0, 0, 0);
                        Bentley.GeometryNET.DPoint3d origin2 = new Bentley.GeometryNET.DPoint3d(0, 0, 0);
                        // The snap origins give the unclipped line between the two cells, which is
                        // then trimmed to the boxes.
                        cell1.GetSnapOrigin(out origin1);
                        cell2.GetSnapOrigin(out origin2);
                        DSegment3d ln = new DSegment3d(origin1, origin2);
                        LineElement ls = new LineElement(SignsApp.GetActiveDgnModel(), null, ln);
                        CurveVector cv1 = new CurveVector(CurveVector.BoundaryType.None);
                        CurveVector cv2 = new CurveVector(CurveVector.BoundaryType.None);

                        // Intersections of the first box and the line are collected into cv1 and
                        // cv2 and their counts are posted; only the pieces in cv1 are used to move
                        // origin1.
                        CurveCurve.IntersectionsXY(cv1, cv2, shp.GetCurveVector().GetPrimitive(0), ls.GetCurveVector().GetPrimitive(0));
                        details.BriefMessage = "cv1.count = " + cv1.Count().ToString();
                        NotificationManager.OutputMessage(details);
                        details.BriefMessage = "cv2.count = " + cv2.Count().ToString();
                        NotificationManager.OutputMessage(details);
                        // Each piece's start point overwrites origin1, so the last one wins; with
                        // no intersection origin1 stays at the cell's snap origin.
                        foreach (var curve in cv1)
                        {
                            curve.GetStartPoint(out origin1);
                        }
                        // New empty vectors so the second intersection's results do not mix with
                        // the first.
                        cv1 = new CurveVector(CurveVector.BoundaryType.None);
                        cv2 = new CurveVector(CurveVector.BoundaryType.None);

                        CurveCurve.IntersectionsXY(cv1, cv2, shp2.GetCurveVector().GetPrimitive(0), ls.GetCurveVector().GetPrimitive(0));
                        details.BriefMessage = "next cv1.count = " + cv1.Count().ToString();
                        NotificationManager.OutputMessage(details);
                        details.BriefMessage = "next cv2.count = " + cv2.Count().ToString();
                        NotificationManager.OutputMessage(details);
                        foreach (var curve in cv1)
                        {
                            curve.GetStartPoint(out origin2);
                        }

                       ln =new DSegment3d(origin1, origin2);
                       ls = new LineElement(SignsApp.GetActiveDgnModel(), null, ln);
                        // When the connector-layer setting is on and names a level found in the
                        // file, the line is placed on that level; otherwise its level is left as
                        // created.
                        if (BraviLia.Properties.Settings.Default.userConnectorLayerUsed)
                        {
                            var clayer = SignsApp.GetActiveDgnFile().GetLevelCache().GetLevelByName(BraviLia.Properties.Settings.Default.userConnectorLayer);
                            if (clayer != null)
                            {
                                ElementPropertiesSetter setter = new ElementPropertiesSetter();
                                setter.SetLevel(clayer.LevelId);
                                setter.Apply(ls);
                            }
                        }
                        // This trimmed line is the only element the method adds to the model.
                        ls.AddToModel();
                    }
                }
            }
            // After the second cell true is returned; every path but the first pick resets the
            // count to zero, so the next pick starts a new pair.
            if (datapointcount == 2)
            {
                datapointcount = 0;
                return true;
            }
            datapointcount = 0;
            return false;

        }

        public override StatusInt OnElementModify(Element element)
        {
            return StatusInt.Error;
        }

        protected override void OnRestartTool()
        {
            datapointcount = 0;
            // A restart replaces the tool with a new instance, whose constructor shows the first
            // prompt again.
            InstallNewInstance();
        }

        public static void InstallNewInstance()
        {
            (new DrawConnectorNew()).InstallTool();
        }

    }
}
