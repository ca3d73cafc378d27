/*
 * Reads post settings from an XML document using XPath. The parameterless constructor loads the
 * document, printing a console message and stopping at the first failed step. The other
 * constructor takes an already loaded document. GetPostDefs flattens the nested
 * InstallationMethod, Mounting, State, SignType and PayItem elements into one PostDef per pay
 * item. GetPostLayers and GetPostStates read the StateSymbology child elements whose set attribute
 * is true. GetPostLayer looks up postSymbologies, which must be assigned first. Most readers catch
 * any error, log it and return null or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Bentley.Interop.MicroStationDGN;
using Common;
using SignsCommon;

namespace BraviLia
{
    /// <summary>
    /// Reads post definitions, post layers, states and defaults from the TalsaNex.xml
    /// document held in peltelinXmlDoc.
    /// </summary>
    public class TalsaNexXmlPosts
    {
        /// <summary>
        /// Every element child of this node is one state entry. Its tag name is the state name, and
        /// its set, key and post_layer attributes are read below.
        /// </summary>
        public const string  Path_State_Symbology = "ApplicationSettings/StateSymbology";

        #region Constructor
        /// <summary>
        /// The object is created even when a step fails. A failure only prints to the console and
        /// skips the remaining checks, and later reads then fail inside their own try blocks.
        /// </summary>
        public TalsaNexXmlPosts()
        {
            peltelinXmlDoc = new TalsaNexXmlDocument();
            if (!peltelinXmlDoc.IsDocPathFound())
            {
                Console.WriteLine("Unable to find and load TalsaNex.xml");
                return;
            }

            if (!peltelinXmlDoc.LoadTalsaNexXmlDocument())
            {
                Console.WriteLine("Unable to load TalsaNex.xml");
                return;
            }

            if (!peltelinXmlDoc.IsValidTalsaNexXmlDocument())
            {
                Console.WriteLine("Incorrect format. Root node [ApplicationSettings] is missing.");
                return;
            }

            if (!peltelinXmlDoc.IsTalsaNexXmlDocLoaded())
            {
                Console.WriteLine("TalsaNex.xml did not load.");
                return;
            }
        }

        /// <summary>
        /// The given document is used as is, with none of the load or format checks the other
        /// constructor makes.
        /// </summary>
        public TalsaNexXmlPosts(TalsaNexXmlDocument _peltelinXmlDoc)
        {
            peltelinXmlDoc = _peltelinXmlDoc;
        }

        public TalsaNexXmlDocument peltelinXmlDoc { get; set; }

        /// <summary>
        /// Maps state names to post layers, the same shape GetPostLayers returns. Nothing in this
        /// class assigns it, so GetPostLayer works only after a caller sets it.
        /// </summary>
        public Dictionary<string, string> postSymbologies { get; set; }

        public List<PostDef> postDefs { get; set; }

        #endregion Constructor

        #region Methods
        public List<PostDef> GetPostDefs()
        {
            try
            {
                List<PostDef> list = new List<PostDef>();
                // Selects only PayItem elements at exactly this depth. Each one yields one
                // PostDef.
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectNodes(@"ApplicationSettings/SignPosts/Options/InstallationMethod/Mounting/State/SignType/PayItem");
                foreach (XmlNode node in nodes)
                {
                    // i is reused by every TryParse. A value that is not a whole number gives 0,
                    // so area_min="12.5" becomes 0. A missing attribute, however, makes
                    // Attributes[...] null, and the exception discards the whole list.
                    int i = 0;
                    PostDef postDef = new PostDef()
                    {
                        PayItem = node.Attributes["name"].Value,
                        PayName = node.Attributes["pay_name"].Value,
                        Option = node.Attributes["option"].Value,
                        BlockName = node.Attributes["block_name"].Value,
                        AreaMin = int.TryParse(node.Attributes["area_min"].Value, out i) ? i : 0,
                        AreaMax = int.TryParse(node.Attributes["area_max"].Value, out i) ? i : 0,
                        WidthMin = int.TryParse(node.Attributes["width_min"].Value, out i) ? i : 0,
                        WidthMax = int.TryParse(node.Attributes["width_max"].Value, out i) ? i : 0,
                        AreaMinType = node.Attributes["area_min_type"].Value,
                        AreaMaxType = node.Attributes["area_max_type"].Value,
                        WidthMinType = node.Attributes["width_min_type"].Value,
                        WidthMaxType = node.Attributes["width_max_type"].Value,
                        LengthCode = node.Attributes["length_code"].Value,
                        AreaCode = node.Attributes["area_code"].Value
                    };

                    // Walks up four ancestors in fixed order: SignType, State, Mounting,
                    // InstallationMethod. Each must carry a name attribute.
                    XmlNode parentNode = node.ParentNode;
                    postDef.SignType = parentNode.Attributes["name"].Value;
                    parentNode = parentNode.ParentNode;
                    postDef.State = parentNode.Attributes["name"].Value;
                    parentNode = parentNode.ParentNode;
                    postDef.Mounting = parentNode.Attributes["name"].Value;
                    parentNode = parentNode.ParentNode;
                    postDef.Installation = parentNode.Attributes["name"].Value;

                    list.Add(postDef);
                }
                return list;
            }
            catch (Exception ex)
            {
                Console.WriteLine("TalsaNexXmlPosts - GetPostDefs: " + ex.Message);
            }

            // Any error returns null rather than the entries read so far.
            return null;
        }

        /// <summary>
        /// Get the list of available levels that can be used for signs. 
        /// The node tag name is also the level name used.
        /// Those that have a set value of false are not included in the list as they have not been specified for use.
        /// </summary>
        public Dictionary<string, string> GetPostLayers()
        {
            try
            {
                // ChildNodes also holds comments and text. OfType<XmlElement> keeps only the state
                // elements. ToLower makes the "true" test case-insensitive. A missing set
                // attribute throws, and the method returns null.
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(Path_State_Symbology).ChildNodes;
                Dictionary<string, string> levels = new Dictionary<string, string>();
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                {
                    if (node.Attributes["set"].Value.ToLower() == "true")
                    {
                        // Two enabled elements with the same tag name make Add throw, so the
                        // method returns null instead of a partial map.
                        levels.Add(node.Name, node.Attributes["post_layer"].Value);
                    }
                }
                return levels;
            }
            catch (Exception ex)
            {
                Console.WriteLine("TalsaNexXmlPosts - GetPostLayers: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the post state list
        /// </summary>
        /// <returns>State list</returns>
        public List<string> GetPostStates()
        {
            try
            {
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(Path_State_Symbology).ChildNodes;
                Dictionary<int, string> statesByKey = new Dictionary<int, string>();
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                {
                    if (node.Attributes["set"].Value.ToLower() == "true")
                    {
                        // Key must parse as an int. A non-numeric key, or the same key on two
                        // enabled states, throws, and the method returns null.
                        int key = int.Parse(node.Attributes["key"].Value);
                        statesByKey.Add(key, node.Name);
                    }
                }

                List<string> states = new List<string>();
                // States are ordered by ascending key, not by document order. Keys 3, 1, 2 yield
                // the states keyed 1, 2, 3.
                foreach (KeyValuePair<int, string> state in statesByKey.OrderBy(a => a.Key).ToList())
                {
                    states.Add(state.Value);
                }
                return states;
            }
            catch (Exception ex)
            {
                Console.WriteLine("TalsaNexXmlPosts - GetPostStates: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Retrieves the FIRST level that is defined against the specified state. 
        /// If multiple levels have the same state but different frame symbologies then the first is returned.
        /// </summary>
        public string GetPostLayer(string state)
        {
            try
            {
                if(string.IsNullOrEmpty(state))
                {
                    return string.Empty;
                }

                // The comparison lowers both sides, so state "florida" matches the key "Florida".
                // When several keys differ only by case, the first one enumerated wins.
                if(!postSymbologies.Any(a=>a.Key.ToLower() == state.ToLower()))
                {
                    return string.Empty;
                }

                return postSymbologies.First(a => a.Key.ToLower() == state.ToLower()).Value;
            }
            catch (Exception ex)
            {
                Console.WriteLine("TalsaNexXmlPosts - GetPostLayer: " + ex.Message);
            }

            // Null here means postSymbologies was never set, because Any throws on a null source.
            // An empty string means the state is empty or not found.
            return null;
        }

        /// <summary>
        /// One entry per DefaultProperties/Post element. Unlike GetPostDefs, an error partway
        /// through still returns the entries read before it.
        /// </summary>
        public List<PostDefaults> GetPostDefaults
        {
            get
            {
                List<PostDefaults> defaults = new List<PostDefaults>();
                try
                {
                    XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectNodes(@"ApplicationSettings/DefaultProperties/Post");
                    foreach (XmlNode node in nodes)
                    {
                        PostDefaults pd = new PostDefaults();
                        pd.installation = node.Attributes["installation"].Value;
                        pd.mounting = node.Attributes["mounting"].Value;
                        pd.state = node.Attributes["state"].Value;
                        pd.signtype = node.Attributes["signtype"].Value;
                        pd.option = node.Attributes["option"].Value;
                        pd.payitemname = node.Attributes["payitemname"].Value;
                        pd.payitemdesc = node.Attributes["payitemdesc"].Value;
                        defaults.Add(pd);
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogEx(ex);
                }
                return defaults;
            }
        }

        public string DefaultState
        {
            get
            {
                try
                {
                    // SelectSingleNode returns only the first Post element, so later defaults are
                    // ignored. With no Post element the node is null, and the exception gives an
                    // empty string.
                    XmlNode node = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(@"ApplicationSettings/DefaultProperties/Post");
                    return node.Attributes["state"].Value;
                }
                catch (Exception ex)
                {
                    LogUtility.LogEx(ex);
                }
                return string.Empty;
            }
        }

        public string DefaultSignType
        {
            get
            {
                try
                {
                    XmlNode node = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(@"ApplicationSettings/DefaultProperties/Post");
                    // Reads the signtype attribute from the same first Post element that
                    // DefaultState uses.
                    return node.Attributes["signtype"].Value;
                }
                catch (Exception ex)
                {
                    LogUtility.LogEx(ex);
                }
                return string.Empty;
            }
        }

        public string DefaultOption
        {
            get
            {
                try
                {
                    XmlNode node = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(@"ApplicationSettings/DefaultProperties/Post");
                    // Reads the option attribute from the same first Post element. A missing
                    // attribute throws and gives an empty string.
                    return node.Attributes["option"].Value;
                }
                catch (Exception ex)
                {
                    LogUtility.LogEx(ex);
                }
                return string.Empty;
            }
        }
        #endregion Methods
    }
}
