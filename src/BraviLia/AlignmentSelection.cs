/*
 * Holds a chain of alignment elements together with the complex string built from them, and keeps
 * the two in step: each SetElements call clears both and rebuilds the string from the new list.
 */
namespace BraviLia
{
    using System.Collections.Generic;
    using Bentley.Interop.MicroStationDGN;
    using Bentley.MstnPlatformNET;

    internal class AlignmentSelection
    {
        private List<ChainableElement> elements = new List<ChainableElement>();

        public IReadOnlyList<ChainableElement> Elements => elements;

        public ComplexStringElement ElementsAsComplexString { get; private set; }

        public bool HasElements
        {
            get { return elements.Count > 0; }
        }

        public void SetElements(List<ChainableElement> elems, Application msApp)
        {
            // Clearing first makes each call a replacement; an empty list leaves HasElements false
            // and ElementsAsComplexString null.
            Clear();
            if (elems.Count > 0)
            {
                elements.AddRange(elems);
                UpdateComplexString(msApp);
            }
        }

        private void Clear()
        {
            elements.Clear();
            ElementsAsComplexString = null;
        }

        private void UpdateComplexString(Application msApp)
        {
            // The string is built from the elements in list order, so it follows the order the
            // caller passed in.
            ElementsAsComplexString = msApp.CreateComplexStringElement1(elements.ToArray());
        }

        public static AlignmentSelection CreateFromElements(List<ChainableElement> alignmentElements, Application msApp)
        {
            AlignmentSelection selection = new AlignmentSelection();
            selection.SetElements(alignmentElements, msApp);
            return selection;
        }
    }
}
