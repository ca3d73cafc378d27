/*
 * Plain settings record for sign labelling, grouped into panel and post options; it only holds
 * values and enforces no ranges or defaults.
 */
namespace BraviLia
{
    public class SignLabelSetting
    {
        public string Name { get; set; }
        public bool Shapes { get; set; }

        public bool Group { get; set; }
        public string Drag { get; set; }
        public string Style { get; set; }

        public bool PanelName { get; set; }
        public bool PanelSize { get; set; }
        public bool PanelState { get; set; }
        public string PanelLayer { get; set; }
        /// <summary>
        /// No range check exists; any double, including zero or a negative value, is stored as
        /// given.
        /// </summary>
        public double PanelSpacing { get; set; }

        public bool PostPayItem { get; set; }
        public bool PostStation { get; set; }
        public bool PostState { get; set; }
        public string PostLayer { get; set; }
        public double PostSpacing { get; set; }

    }
}
