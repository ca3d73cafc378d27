/*
 * Reads sign-post settings from the TalsaNex.xml document and turns them into PostDef lists,
 * state-to-layer dictionaries, ordered state names and PostDefaults records. The parameterless
 * constructor finds and loads the file through TalsaNexXmlDocument, while the other constructor
 * reuses a document the caller already holds. Each query runs its own XPath against that shared
 * XmlDocument on every call, so nothing read from the XML is cached. GetPostLayer instead reads
 * postSymbologies, which the caller must assign first. On failure the first four queries write to
 * the console and return null, while the default-property getters log through LogUtility and
 * return a list or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BraviLia;

namespace SignsCommon
{
    public class TalsaNexXmlPosts
    {
        /// <summary>
        /// Shared by GetPostLayers and GetPostStates; each element child of this node stands for
        /// one state, and the element's name is the state name.
        /// </summary>
        public const string Path_State_Symbology = "ApplicationSettings/StateSymbology";

        /// <summary>
        /// Gets or Sets the TalsaNexXmlDocument which is an instance of TalsaNexXmlDocument
        /// </summary>
        public TalsaNexXmlDocument peltelinXmlDoc { get; set; }

        /// <summary>
        /// Gets or Sets the PostSymbologies which is a Dictionary of key/value pairs
        /// </summary>
        public Dictionary<string, string> postSymbologies { get; set; }

        /// <summary>
        /// Gets or Sets the postDefs
        /// </summary>
        public List<PostDef> postDefs { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public TalsaNexXmlPosts()
        {
            // The document object is created before any check, so even when the file is not found
            // the instance keeps a non-null empty XmlDocument; queries then find no nodes, and
            // GetPostDefs returns an empty list rather than null.
            peltelinXmlDoc = new TalsaNexXmlDocument();
            // validate the class members
            if (!peltelinXmlDoc.IsDocPathFound()) { Console.WriteLine("Unable to find and load TalsaNex.xml"); return; }
            // Load has to come before IsValidTalsaNexXmlDocument, which selects the root node from
            // the loaded content; each failing step only writes to the console and returns, so the
            // constructor never throws for a bad file.
            if (!peltelinXmlDoc.LoadTalsaNexXmlDocument()) { Console.WriteLine("Unable to load TalsaNex.xml"); return; }
            if (!peltelinXmlDoc.IsValidTalsaNexXmlDocument()) { Console.WriteLine("Incorrect format. Root node [ApplicationSettings] is missing."); return; }
            if (!peltelinXmlDoc.IsTalsaNexXmlDocLoaded()) { Console.WriteLine("TalsaNex.xml did not load."); return; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public TalsaNexXmlPosts(TalsaNexXmlDocument _peltelinXmlDoc) { peltelinXmlDoc = _peltelinXmlDoc; }

        /// <summary>
        /// Obtains the Posts defined in the TalsaNex.xml file  "ApplicationSettings/SignPosts" 
        /// </summary>
        public List<PostDef> GetPostDefs()
        {
            try
            {
                List<PostDef> results = new List<PostDef>();
                int iRet = 0;
                // Each matched PayItem element sits five levels below Options, so one PostDef is
                // produced per pay item, and its ancestors supply the sign type, state, mounting
                // and installation.
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectNodes("ApplicationSettings/SignPosts/Options/InstallationMethod/Mounting/State/SignType/PayItem");
                foreach (XmlNode node in nodes)
                {
                    iRet = 0;
                    // Every listed attribute must exist: a missing one gives a null XmlAttribute,
                    // the .Value access throws, and the catch discards all rows read so far and
                    // returns null. Numeric fields fall back to 0 when the text is not an integer,
                    // so area_min="12.5" or "" both give AreaMin 0.
                    PostDef postDef = new PostDef
                    {
                        PayItem = node.Attributes["name"].Value,
                        PayName = node.Attributes["pay_name"].Value,
                        Option = node.Attributes["option"].Value,
                        BlockName = node.Attributes["block_name"].Value,
                        AreaMin = int.TryParse(node.Attributes["area_min"].Value, out iRet) ? iRet : 0,
                        AreaMax = int.TryParse(node.Attributes["area_max"].Value, out iRet) ? iRet : 0,
                        WidthMin = int.TryParse(node.Attributes["width_min"].Value, out iRet) ? iRet : 0,
                        WidthMax = int.TryParse(node.Attributes["width_max"].Value, out iRet) ? iRet : 0,
                        AreaMinType = node.Attributes["area_min_type"].Value,
                        AreaMaxType = node.Attributes["area_max_type"].Value,
                        WidthMinType = node.Attributes["width_min_type"].Value,
                        WidthMaxType = node.Attributes["width_max_type"].Value,
                        LengthCode = node.Attributes["length_code"].Value,
                        AreaCode = node.Attributes["area_code"].Value
                    };
                    // Walks up four parents in the fixed order of the XPath: SignType, State,
                    // Mounting, then InstallationMethod, and each of them must carry a name
                    // attribute; the Options element above them is not read.
                    XmlNode ancestor = node.ParentNode;
                    postDef.SignType = ancestor.Attributes["name"].Value;
                    ancestor = ancestor.ParentNode;
                    postDef.State = ancestor.Attributes["name"].Value;
                    ancestor = ancestor.ParentNode;
                    postDef.Mounting = ancestor.Attributes["name"].Value;
                    ancestor = ancestor.ParentNode;
                    postDef.Installation = ancestor.Attributes["name"].Value;
                    results.Add(postDef);

                }
                return results;
            }
            catch (Exception ex) { Console.WriteLine("TalsaNexXmlPosts - GetPostDefs: " + ex.Message); }
            // Null rather than an empty list marks a failure, so callers must tell the two apart.
            return null;
        }

        /// <summary>
        /// Obtains the State/Posts defined in the TalsaNex.xml file  "ApplicationSettings/StateSymbology" 
        /// </summary>
        public Dictionary<string, string> GetPostLayers()
        {
            try
            {
                // If the StateSymbology node is absent, SelectSingleNode returns null, the
                // ChildNodes access throws, and the catch turns that into a null result.
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(Path_State_Symbology).ChildNodes;
                Dictionary<string, string> postLayers = new Dictionary<string, string>();
                // Only element children are used, so comments and whitespace text inside
                // StateSymbology are skipped.
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                {
                    // The set flag is compared after lowercasing, so "True" and "TRUE" both
                    // include the state, while any other value, such as "yes", excludes it.
                    bool isSet = node.Attributes["set"].Value.ToLower() == "true";
                    if (!isSet) continue;
                    // Keyed by element name; a repeated element name makes Add throw, and the
                    // whole method then returns null.
                    postLayers.Add(node.Name, node.Attributes["post_layer"].Value);
                }
                return postLayers;
            }
            catch (Exception ex) { Console.WriteLine("TalsaNexXmlPosts - GetPostLayers: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Retrieves the states from the TalsaNexXmlDoc and returns it as a List
        /// </summary>
        /// <returns>The list of States</returns>
        public List<string> GetPostStates()
        {
            try
            {
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(Path_State_Symbology).ChildNodes;
                Dictionary<int, string> statesByKey = new Dictionary<int, string>();
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                {
                    bool isSet = node.Attributes["set"].Value.ToLower() == "true";
                    if (!isSet) continue;
                    // The key attribute must be an integer: text such as "a1" makes int.Parse
                    // throw, and a repeated key makes Add throw, and both end in a null result.
                    int key = int.Parse(node.Attributes["key"].Value);
                    statesByKey.Add(key, node.Name);
                }
                var postStates = new List<string>();
                // Sorting by numeric key sets the returned order regardless of document order:
                // keys 3, 1, 2 on elements X, Y, Z give Y, Z, X.
                foreach (var item in statesByKey.OrderBy(a => a.Key).ToList()) postStates.Add(item.Value);
                return postStates;
            }
            catch (Exception ex) { Console.WriteLine("TalsaNexXmlPosts - GetPostStates: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Obtains the layer for the given state
        /// </summary>
        /// <param name="state">string - state</param>
        /// <returns></returns>
        public string GetPostLayer(string state)
        {
            try
            {
                // There are three distinct results: an empty string for a null or empty state or
                // for no match, the layer on a match, and null when an exception is caught, for
                // example when postSymbologies has not been assigned.
                if (string.IsNullOrEmpty(state)) { return string.Empty; }
                // Matching lowercases both sides, so "ohio" finds a key "Ohio"; when several keys
                // differ only by case, First returns the earliest in dictionary enumeration order.
                if (!postSymbologies.Any(a => a.Key.ToLower() == state.ToLower())) { return string.Empty; }
                return postSymbologies.First(a => a.Key.ToLower() == state.ToLower()).Value;
            }
            catch (Exception ex) { Console.WriteLine("TalsaNexXmlPosts - GetPostLayer: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Each get rereads the XML and builds a new list with one PostDefaults per
        /// DefaultProperties/Post element. On an exception the entries read before the failing one
        /// stay in the returned list, so a missing attribute on the third Post returns the first
        /// two.
        /// </summary>
        public List<PostDefaults> GetPostDefaults
        {
            get
            {
                List<PostDefaults> ret = new List<PostDefaults>();
                try
                {
                    XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectNodes("ApplicationSettings/DefaultProperties/Post");
                    foreach (XmlNode node in nodes)
                    {
                        PostDefaults postDefaults = new PostDefaults();
                        postDefaults.installation = node.Attributes["installation"].Value;
                        postDefaults.mounting = node.Attributes["mounting"].Value;
                        postDefaults.state = node.Attributes["state"].Value;
                        postDefaults.signtype = node.Attributes["signtype"].Value;
                        postDefaults.option = node.Attributes["option"].Value;
                        postDefaults.payitemname = node.Attributes["payitemname"].Value;
                        postDefaults.payitemdesc = node.Attributes["payitemdesc"].Value;
                        ret.Add(postDefaults);
                    }
                }
                catch (Exception ex) { Common.LogUtility.LogEx(ex); }
                return ret;
            }
        }

        /// <summary>
        /// Reads only the first DefaultProperties/Post element; a missing node or state attribute
        /// is logged and gives an empty string instead of null.
        /// </summary>
        public string DefaultState
        {
            get
            {
                try
                {
                    XmlNode node = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode("ApplicationSettings/DefaultProperties/Post");
                    return node.Attributes["state"].Value;
                }
                catch (Exception ex) { Common.LogUtility.LogEx(ex); }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as DefaultState, reading the signtype attribute of the first Post element.
        /// </summary>
        public string DefaultSignType
        {
            get
            {
                try
                {
                    XmlNode node = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode("ApplicationSettings/DefaultProperties/Post");
                    return node.Attributes["signtype"].Value;
                }
                catch (Exception ex) { Common.LogUtility.LogEx(ex); }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as DefaultState, reading the option attribute of the first Post element.
        /// </summary>
        public string DefaultOption
        {
            get
            {
                try
                {
                    XmlNode node = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode("ApplicationSettings/DefaultProperties/Post");
                    return node.Attributes["option"].Value;
                }
                catch (Exception ex) { Common.LogUtility.LogEx(ex); }
                return string.Empty;
            }
        }
    }
}
