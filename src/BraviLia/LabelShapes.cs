/*
 * Builds a MicroStation cell that outlines a text label: a four-line box when the component type
 * is "POST", otherwise an oval made of two lines and two end arcs. The text's range, justification
 * and style size fix a top corner, point0. SetRemainingBoxPoints derives the other three corners
 * into fields, and the assemble methods turn those points into interop elements collected in a
 * list that each draw starts afresh. LabelCell recomputes everything on every read and returns
 * null for elements that are neither text nor text nodes.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.Interop.MicroStationDGN;
using System;
using System.Collections.Generic;
using System.Linq;
using elm = Bentley.Interop.MicroStationDGN.Element;
using Bentley.ECObjects.Instance;
using Bentley.DgnPlatformNET.Elements;

namespace BraviLia
{
    public class LabelShapes
    {
        private enum TextPosition
        {
            Left,
            Right,
            Center
        }

        private Point3d point1;
        private Point3d point2;
        private Point3d point3;
        private Point3d poc;

        List<elm> elements;
        /// <summary>
        /// Each read builds a new cell from the element's current text, so read it once and keep
        /// the result.
        /// </summary>
        public CellElement LabelCell
        {
            get
            {
                if (element.IsTextNodeElement())
                {
                    return DrawShapeOnTextNode();
                }
                else if (element.IsTextElement())
                {
                    return DrawShapeOnTextElement();
                }
                return null;
            }
        }

        /// <summary>
        /// Resolves the interop element to its DgnPlatform counterpart by ID in the active model,
        /// for item-type reads.
        /// </summary>
        Bentley.DgnPlatformNET.Elements.Element currentelement
        {
            get
            {
                var id = element.ID64;
                var elementId = new ElementId(ref id);
                var dgnmodel = SignsApp.GetActiveDgnModel();
                return dgnmodel.FindElementById(elementId);
            }
        }
        private double factor
        {
            get;
            set;
        }
        private elm element
        {
            get;
            set;
        }
        private double textheight
        {
            get;
            set;
        }
        private double textlengthxwidth
        {
            get;
            set;
        }
        private MsdTextJustification justification
        {
            get;
            set;
        }
        string signcomponenttype
        {
            get;
            set;
        }
        /// <summary>
        /// Only left and center justifications are singled out; every other value, including the
        /// right ones, counts as Right.
        /// </summary>
        private TextPosition LabelPosition
        {
            get
            {
                if (justification == MsdTextJustification.msdTextJustificationLeftBottom ||
                    justification == MsdTextJustification.msdTextJustificationLeftCenter ||
                    justification == MsdTextJustification.msdTextJustificationLeftTop)
                    return TextPosition.Left;
                if (justification == MsdTextJustification.msdTextJustificationCenterBottom ||
                    justification == MsdTextJustification.msdTextJustificationCenterCenter ||
                    justification == MsdTextJustification.msdTextJustificationCenterTop)
                    return TextPosition.Center;
                return TextPosition.Right;
            }
        }

        private Point3d point0
        {
            get
            {
                // Starts at the range's top-right corner and drops by one eighth of textheight.
                // Left text moves X to the left edge. Centered text moves X to the range centre
                // plus half the label width, for example range X 0 to 10 with width 4 gives 10 − 5
                // + 2 = 7, so the box spans 3 to 7 around 5.
                var point = element.Range.High;
                if (this.LabelPosition == TextPosition.Left)
                    point.X = element.Range.Low.X;
                else if (this.LabelPosition == TextPosition.Center)
                {
                    point.X -= (.5 * (element.Range.High.X - element.Range.Low.X));
                    point.X += (.5 * textlengthxwidth);
                }
                point.Y -= (.125 * textheight);
                return point;
            }
        }

        void AddRadiusComponents()
        {
            // poc sits half a text height beyond point0 and halfway down. The first arc, from
            // point0 to point3, rounds that end; the second does the same at point1 in the
            // opposite direction.
            poc = point0;
            poc.X += factor * .5 * textheight;
            poc.Y -= .5 * textheight;
            elements.Add(SignsApp.microstation.CreateArcElement3(this.element, point0, poc, point3));
            poc = point1;
            poc.X -= factor * .5 * textheight;
            poc.Y -= .5 * textheight;
            elements.Add(SignsApp.microstation.CreateArcElement3(this.element, point1, poc, point2));
        }

        void AssembleOvalElements()
        {
            elements.Add(SignsApp.microstation.CreateLineElement2(element, point0, point1));
            elements.Add(SignsApp.microstation.CreateLineElement2(element, point2, point3));
            // The sign of factor makes both arcs bulge outward: for left text point0 is the left
            // end, so poc moves further left.
            factor = 1;
            if (LabelPosition == TextPosition.Left)
                factor = -1;
            AddRadiusComponents();
        }

        CellElement DrawRadiusedShape()
        {
            elements = new List<elm>();
            SetRemainingBoxPoints();
            AssembleOvalElements();
            return SignsApp.microstation.CreateCellElement1("ORDSIGNSOVL", elements.ToArray(), SignsApp.microstation.Point3dZero(), false);
        }

        /// <summary>
        /// Points run from point0 across the text, then down and back: for left-justified text
        /// point0 is the top-left corner and the box runs right; otherwise point0 is the top-right
        /// corner and the box runs left. The height is textheight and the width is
        /// textlengthxwidth.
        /// </summary>
        void SetRemainingBoxPoints()
        {
            point1 = point0;
            // Example: for left text with point0 at (2, 5), width 3 and height 1, the corners are
            // (5, 5), (5, 4) and (2, 4).
            point1.X += (LabelPosition == TextPosition.Left ? 1 : -1) * textlengthxwidth;
            point2 = point1;
            point2.Y -= textheight;
            point3 = point2;
            point3.X = point0.X;
        }

        void AssembleBoxElements()
        {
            elements.Add(SignsApp.microstation.CreateLineElement2(element, point0, point1));
            elements.Add(SignsApp.microstation.CreateLineElement2(element, point1, point2));
            elements.Add(SignsApp.microstation.CreateLineElement2(element, point2, point3));
            elements.Add(SignsApp.microstation.CreateLineElement2(element, point3, point0));
        }

        CellElement DrawRectangle()
        {
            elements = new List<elm>();
            SetRemainingBoxPoints();
            AssembleBoxElements();
            return SignsApp.microstation.CreateCellElement1("ORDSIGNSBOX", elements.ToArray(),SignsApp.microstation.Point3dZero(), false);
        }

        bool hasshape
        {
            get
            {
                var labeltype = new LabelItemType(currentelement);
                // Any value other than exactly "NO", including other casing, counts as having a
                // shape.
                return !labeltype.HasShape.Equals("NO");
            }
        }

        CellElement DrawShape()
        {
            if (signcomponenttype.Equals("POST"))
            {
                return DrawRectangle();
            }
            else
            {
                return DrawRadiusedShape();
            }
        }
        CellElement DrawShapeOnTextElement()
        {
            // The box height is one and a half times the scaled style height. The width is the
            // trimmed character count less half a character, times the scaled character width; for
            // example, "STOP" with scale 1 and width 0.2 gives 3.5 × 0.2 = 0.7.
            textheight = 1.5 * TalsaNex.GetAnnoScale * element.AsTextElement().TextStyle.Height;
            var labellength = element.AsTextElement().Text.Trim().Length - 0.5;
            textlengthxwidth = TalsaNex.GetAnnoScale * element.AsTextElement().TextStyle.Width * labellength;
            justification = element.AsTextElement().TextStyle.Justification;
            return DrawShape();
        }

        CellElement DrawShapeOnTextNode()
        {
            if(element.AsTextNodeElement().TextLinesCount == 0)
            {
                return null;
            }
            // These small fallback sizes and the left-bottom justification are used when the node
            // yields no sub-element.
            textheight = 1.5 * TalsaNex.GetAnnoScale * 0.01;
            textlengthxwidth = TalsaNex.GetAnnoScale * 0.01;
            justification = MsdTextJustification.msdTextJustificationLeftBottom;
            var subElements = this.element.AsTextNodeElement().GetSubElements();
            subElements.Reset();
            while (subElements.MoveNext())
            {
                textheight = 1.5 * TalsaNex.GetAnnoScale * subElements.Current.AsTextElement().TextStyle.Height;
                justification = subElements.Current.AsTextElement().TextStyle.Justification;
                var labellength = subElements.Current.AsTextElement().Text.Trim().Length - 0.5;
                textlengthxwidth = TalsaNex.GetAnnoScale * subElements.Current.AsTextElement().TextStyle.Width * labellength;
                // Only the first line of the node is measured, so a longer later line can extend
                // past the shape.
                break;
            }
            return DrawShape();
        }

        public LabelShapes(elm element, string signcomponenttype)
        {
            this.element = element;
            this.signcomponenttype = signcomponenttype;
        }
    }
}
