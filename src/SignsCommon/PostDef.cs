namespace SignsCommon
{
    /// <summary>
    /// One pay item option from the settings file, with the area and width limits it applies to.
    /// </summary>
    public class PostDef
    {
        /// <summary>
        /// Gets or Sets PayItem member.
        /// </summary>
        public string PayItem { get; set; }

        /// <summary>
        /// Gets or Sets PayName member.
        /// </summary>
        public string PayName { get; set; }

        /// <summary>
        /// Gets or Sets Option member.
        /// </summary>
        public string Option { get; set; }

        /// <summary>
        /// Gets or Sets BlockName member.
        /// </summary>
        public string BlockName { get; set; }

        /// <summary>
        /// Gets or Sets SignType member.
        /// </summary>
        public string SignType { get; set; }

        /// <summary>
        /// Gets or Sets Feature member.
        /// </summary>
        public string Feature { get; set; }

        /// <summary>
        /// Gets or Sets State member.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Gets or Sets Mounting member.
        /// </summary>
        public string Mounting { get; set; }

        /// <summary>
        /// Gets or Sets Installation member.
        /// </summary>
        public string Installation { get; set; }

        /// <summary>
        /// Gets or Sets AreaMin member.
        /// </summary>
        public int AreaMin { get; set; }

        /// <summary>
        /// Gets or Sets AreaMax member.
        /// </summary>
        public int AreaMax { get; set; }

        /// <summary>
        /// Gets or Sets WidthMin member.
        /// </summary>
        public int WidthMin { get; set; }

        /// <summary>
        /// Gets or Sets WidthMax member.
        /// </summary>
        public int WidthMax { get; set; }

        /// <summary>
        /// Gets or Sets AreaMinType member.
        /// </summary>
        public string AreaMinType { get; set; }

        /// <summary>
        /// Gets or Sets AreaMaxType member.
        /// </summary>
        public string AreaMaxType { get; set; }

        /// <summary>
        /// Gets or Sets WidthMinType member.
        /// </summary>
        public string WidthMinType { get; set; }

        /// <summary>
        /// Gets or Sets WidthMaxType member.
        /// </summary>
        public string WidthMaxType { get; set; }

        /// <summary>
        /// Gets or Sets LengthCode member.
        /// </summary>
        public string LengthCode { get; set; }

        /// <summary>
        /// Gets or Sets AreaCode member.
        /// </summary>
        public string AreaCode { get; set; }
    }
}
