using System.Collections.Generic;
namespace SignsCommon
{
    /// <summary>
    /// Describes a sign panel and the class library that provides it.
    /// </summary>
    public class PanelDef
    {
        /// <summary>
        /// Gets or Sets ClassName. Always uses Fully Qualified name which includes Namespace\Classname
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// Gets or Sets ClassLibrary
        /// </summary>
        public string ClassLibrary { get; set; }

        /// <summary>
        /// Gets or Sets PanelName
        /// </summary>
        public string PanelName { get; set; }

        /// <summary>
        /// Gets or Sets PanelBlock
        /// </summary>
        public string PanelBlock { get; set; }

        /// <summary>
        /// Gets or Sets PanelDesc
        /// </summary>
        public string PanelDesc { get; set; }

        /// <summary>
        /// Gets or Sets App
        /// </summary>
        public string App { get; set; }

        /// <summary>
        /// Gets or Sets Sizes. This is a list of Common Values which are application defined
        /// </summary>
        public List<string> Sizes { get; set; }
    }
}
