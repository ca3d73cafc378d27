/*
 * Holds one set of post default values read from a DefaultProperties/Post element by
 * TalsaNexXmlPosts.GetPostDefaults.
 */
namespace SignsCommon
{
    public class PostDefaults
    {
        public string installation { get; set; }
        public string mounting { get; set; }
        public string state { get; set; }
        public string signtype { get; set; }
        public string option { get; set; }
        public string payitemname { get; set; }
        public string payitemdesc { get; set; }
    }
}
