/*
 * Holds one named node of a tree, with its depth and its child nodes.
 */
using System.Collections.ObjectModel;

namespace BraviLia
{
    public class PanelNode
    {
        // Children property of hierarchy.

        public int Level { get; set; }
        public string Name { get; set; }

        public ObservableCollection<PanelNode> Children { get; set; }

    }
}
