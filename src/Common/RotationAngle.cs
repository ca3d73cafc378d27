/*
 * Interactive tool that measures a rotation angle from two picked points and passes it to a
 * RotationAngleSelected callback. InstallNewInstance creates and installs the tool with the
 * callback. The first data button stores the start point and turns on dynamics; after that, each
 * cursor move draws a temporary line and prompts the live angle. The second data button computes
 * the final angle, calls the callback and exits. A reset clears the points and exits without
 * calling back.
 */
using System.Threading;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using System;

namespace Common
{
    public delegate void WriteLineDelegate(string message);

    public delegate void LogElapsedTimeDelegate(string name, TimeSpan elapsed);

    public class RotationAngle : DgnElementSetTool
    {
        /// <summary>
        /// Assigned by InstallNewInstance and carried over to restarted instances; invoked once,
        /// with the final angle, in OnDataButton.
        /// </summary>
        RotationAngleSelected OnRotationAngleSelected;

        private bool StartPointEntered { get; set; }
        private DPoint3d StartPoint { get; set; }
        private DPoint3d EndPoint { get; set; }

        protected override string GetToolName()
        {
            return "Enter two data points to define rotation angle";
        }

        protected override bool IsModifyOriginal()
        {
            return false;
        }

        protected override bool WantDynamics()
        {
            return true;
        }

        protected override void OnPostInstall()
        {
            BeginPickElements();
            Bentley.DgnPlatformNET.AccuSnap.LocateEnabled = true;
            Bentley.DgnPlatformNET.AccuSnap.SnapEnabled = true;
            base.OnPostInstall();
        }

        /// <summary>
        /// Element changes are refused, and IsModifyOriginal is false; the tool only collects
        /// points.
        /// </summary>
        public override StatusInt OnElementModify(Element element)
        {
            return StatusInt.Error;
        }

        /// <summary>
        /// Installs a fresh instance with the same callback, so any start point already entered is
        /// dropped.
        /// </summary>
        protected override void OnRestartTool()
        {
            InstallNewInstance(OnRotationAngleSelected);
        }

        protected override bool OnResetButton(DgnButtonEvent ev)
        {
            InitializeTool();
            ExitTool();
            return true;
        }

        /// <summary>
        /// The first press records StartPoint and starts dynamics. The second press takes the XY
        /// angle of the vector from StartPoint to EndPoint in degrees, ignoring Z, rounded to three
        /// decimals. Example: start (0,0) and end (1,1) give 45; end (0,-1) gives -90.
        /// </summary>
        protected override bool OnDataButton(DgnButtonEvent ev)
        {
            if (StartPointEntered == true)
            {
                EndPoint = ev.Point;                
                double angleDegrees = Math.Round(new DVector3d(StartPoint, EndPoint).AngleXY.Degrees, 3);
                OnRotationAngleSelected(angleDegrees);

                ExitTool();
                return true;
            }

            StartPoint = ev.Point;
            StartPointEntered = true;
            BeginDynamics();

            return true;
        }

        protected override void OnDynamicFrame(DgnButtonEvent ev)
        {
            if (StartPointEntered == true)
            {
                DrawDynamicLine(StartPoint, ev.Point);
            }
        }

        protected override void ExitTool()
        {            
            base.ExitTool();
        }

        public static void InstallNewInstance(RotationAngleSelected onRotationAngleSelected)
        {
            RotationAngle tool = new RotationAngle();
            tool.OnRotationAngleSelected = onRotationAngleSelected;
            tool.InstallTool();
            // Blocks the calling thread for one second after installing the tool.
            System.Threading.Thread.Sleep(1000);
        }

        private void InitializeTool()
        {
            StartPoint = new DPoint3d();
            EndPoint = new DPoint3d();
            StartPointEntered = false;
        }

        /// <summary>
        /// Draws the segment as a temporary dynamics element in the active view set, so the
        /// LineElement is never added to the model. The prompt shows the same rounded angle the
        /// final press would report.
        /// </summary>
        private void DrawDynamicLine(DPoint3d startPoint, DPoint3d endPoint)
        {
            RedrawElems redrawElems = new RedrawElems();           
            redrawElems.SetDynamicsViewsFromActiveViewSet(Session.GetActiveViewport());
            redrawElems.DrawMode = DgnDrawMode.TempDraw;
            redrawElems.DrawPurpose = DrawPurpose.Dynamics;
            DSegment3d lineSegment = new DSegment3d(startPoint, endPoint);
            LineElement lineElement = new LineElement(Session.Instance.GetActiveDgnModel(), null, lineSegment);
            redrawElems.DoRedraw(lineElement);

            double angleDegrees = Math.Round(new DVector3d(startPoint, endPoint).AngleXY.Degrees, 3);
            NotificationManager.OutputPrompt(string.Format("Rotation Angle = {0}", angleDegrees));
        }        
    }
}
