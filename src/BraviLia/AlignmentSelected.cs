/*
 * Callback signature for passing a chosen Alignment to a listener.
 */
using Bentley.CifNET.GeometryModel.SDK;

namespace BraviLia {
    public delegate void AlignmentSelected(Alignment alignment);
}
