using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using APP.TalsaNex;
using Bentley.Windowing;

using Bentley.GeometryNET;
using Bentley.DgnPlatformNET;

namespace BraviLia
{
    /// <summary>
    /// Conversion helpers between model units and the interop Transform3d.
    /// </summary>
    public static class Transforms {

        /// <summary>
        /// Returns the master unit ratio from the active dgn file model.
        /// </summary>
        /// <returns>The current master unit ratio.</returns>
        public static double UorPerMaster() {
            return (SignsApp.GetActiveDgnModel().GetModelInfo()).UorPerMaster;
        }

        /// <summary>
        /// Gets bentley transform from DGN transform
        /// </summary>
        /// <param name="transform"></param>
        /// <returns></returns>
        public static Bentley.Interop.MicroStationDGN.Transform3d Convert(TransformInfo transform) {
            // Translation is divided by UOR per master unit so it is in master units; the rotation
            // rows are copied unscaled. With 1000 UORs per master, a translation X of 5000 becomes
            // 5.
            double uorPerMaster = Transforms.UorPerMaster();
            Bentley.Interop.MicroStationDGN.Transform3d rtransform = new Bentley.Interop.MicroStationDGN.Transform3d();
            DTransform3d dTrans = transform.GetTransform();

            rtransform.TranslationX = dTrans.Translation.X / uorPerMaster;
            rtransform.TranslationY = dTrans.Translation.Y / uorPerMaster;
            rtransform.TranslationZ = dTrans.Translation.Z / uorPerMaster;

            rtransform.RowX.X = dTrans.RowX.X;
            rtransform.RowX.Y = dTrans.RowX.Y;
            rtransform.RowX.Z = dTrans.RowX.Z;

            rtransform.RowY.X = dTrans.RowY.X;
            rtransform.RowY.Y = dTrans.RowY.Y;
            rtransform.RowY.Z = dTrans.RowY.Z;

            rtransform.RowZ.X = dTrans.RowZ.X;
            rtransform.RowZ.Y = dTrans.RowZ.Y;
            rtransform.RowZ.Z = dTrans.RowZ.Z;
            return rtransform;
        }

        /// <summary>
        /// Returns a transform based on the view rotation of the speicfied view
        /// </summary>
        ///<param name="View">The view from which to get the rotation</param>
        /// <returns>A Transform3d with any rotation applied</returns>
        public static Bentley.Interop.MicroStationDGN.Transform3d ViewRotation(Bentley.Interop.MicroStationDGN.View View) {
            // For a view rotated only about Z, returns the inverse rotation about the origin;
            // otherwise the identity.
            double angle = 0.0;
            Bentley.Interop.MicroStationDGN.Matrix3d viewRotMatrix = View.Rotation;
            if (SignsApp.microstation.Matrix3dIsXYRotation(ref viewRotMatrix, ref angle)) {
                Bentley.Interop.MicroStationDGN.Point3d point = SignsApp.microstation.Point3dFromXYZ(0, 0, 1);
                Bentley.Interop.MicroStationDGN.Matrix3d revRotate = SignsApp.microstation.Matrix3dFromVectorAndRotationAngle(
                    ref point,
                    0.0 - angle);

                point = SignsApp.microstation.Point3dZero();
                return SignsApp.microstation.Transform3dFromMatrix3dAndFixedPoint3d(ref revRotate, ref point);
            } else {
                return SignsApp.microstation.Transform3dIdentity();
            }
        }
    }
}
