/*
 * Loads the TalsaNex settings document and turns its sections into cached lookups for sign panels,
 * state symbology, panel class layers, mounting layers and label texts. The constructor checks the
 * document in four steps, then fills each cached field from its own XPath section; the public
 * getters read only those fields, so they return null, empty or false when loading failed. Panel
 * definitions combine Application entries from the XML, leaving out Spec classes, with guide-sign
 * entries built from the model names of a design file named by the userCustomGuide setting, and
 * are browsed App, then Class, then Panel. Most methods catch their own exceptions, log them and
 * return null, empty or false instead of throwing. The node-sorting helpers also reorder a
 * parent's children inside the document itself.
 */
using BraviLia.CM.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace SignsCommon
{
    public class ApplicationSettings
    {
        

        
        /// <summary>
        /// GetPanelDefs and each Get...FromXml method query its TalsaNexXmlDoc, so they depend on
        /// the constructor having loaded it.
        /// </summary>
        public BraviLia.TalsaNexXmlDocument peltelinXmlDoc { get; set; }
        /// <summary>
        /// Set from the constructor argument only after all four document checks pass; otherwise it
        /// stays empty.
        /// </summary>
        public string DocFolder = string.Empty;
        /// <summary>
        /// Derived from DocFolder, e.g. "C:\app" gives "C:\app\SettingsDefault.xml"; empty when the
        /// constructor returned early.
        /// </summary>
        public string DefaultsPath = string.Empty;
        
        
        /// <summary>
        /// These XPath paths are relative to the document node, so each section must sit directly
        /// under an ApplicationSettings root element.
        /// </summary>
        public const string Path_State_Symbology = "ApplicationSettings/StateSymbology";
        public const string Path_Panel_Class_Layer = "ApplicationSettings/PanelClassLayer";
        public const string Path_Mounting_Layer = "ApplicationSettings/MountingLayer";
        public const string Path_Label_State = "ApplicationSettings/LabelState";



        /// <summary>
        /// Maps each entry's name attribute to its layer attribute; null when the section is
        /// missing or two entries share a name.
        /// </summary>
        public Dictionary<string, string> panelClassLayers;
        /// <summary>
        /// Same shape as panelClassLayers, read from the MountingLayer section.
        /// </summary>
        public Dictionary<string, string> mountingLayers;
        /// <summary>
        /// Keyed by element name rather than by an attribute, with the text attribute as the value.
        /// </summary>
        public Dictionary<string, string> labelStates;
        /// <summary>
        /// Kept sorted by App, then ClassName, then PanelBlock; GetApplications, GetClasses and the
        /// panel getters all filter this list.
        /// </summary>
        public List<PanelDef> panelDefs;
        public string lineTypeFolder;
        /// <summary>
        /// Holds only states whose set flag is true; stays null until state loading succeeds.
        /// </summary>
        public List<BraviLia.State> stateSymbologies = null;
        public double assemblyLayoutSpacingFrontback;
        public double assemblyLayoutSpacingHorizontal;
        public double assemblyLayoutSpacingVertical;

        
        /// <summary>
        /// Each failing document check logs and returns, leaving every list and dictionary field
        /// null and both paths empty; once the checks pass, the loaders run in turn and each
        /// catches its own errors, so one bad section yields null for that field without stopping
        /// the others.
        /// </summary>
        public ApplicationSettings(string assemblyFolderPath)
        {
            try
            {
                this.peltelinXmlDoc = new BraviLia.TalsaNexXmlDocument();

                // The four checks run in this order, and only the first failure is logged.
                if(!this.peltelinXmlDoc.IsDocPathFound())
                {
                    Common.LogUtility.LogError("Unable to find and load TalsaNex.xml");
                    return;
                }

                if (!this.peltelinXmlDoc.LoadTalsaNexXmlDocument())
                {
                    Common.LogUtility.LogError("Unable to load TalsaNex.xml");
                    return;
                }

                if (!this.peltelinXmlDoc.IsValidTalsaNexXmlDocument())
                {
                    Common.LogUtility.LogError("Incorrect format. Root node [ApplicationSettings] is missing.");
                    return;
                }
                if (!this.peltelinXmlDoc.IsTalsaNexXmlDocLoaded())
                {
                    Common.LogUtility.LogError("TalsaNex.xml did not load.");
                    return;
                }


                this.DocFolder = assemblyFolderPath;
                this.DefaultsPath = this.DocFolder + "\\SettingsDefault.xml";
                this.lineTypeFolder = this.GetLineTypePath();
                // GetPanelDefs also opens the guide-sign design file when it exists, so
                // construction can touch MicroStation.
                this.panelDefs = this.GetPanelDefs();
                this.stateSymbologies = this.GetStatesFromXml();
                this.panelClassLayers = this.GetPanelClassLayersFromXml();
                this.mountingLayers = this.GetMountingLayersFromXml();
                this.labelStates = this.GetLabelStatesFromXml();
            }
            catch (Exception e)
            {
                // Fields assigned before the exception keep their values, the rest stay null, and
                // the object is still constructed.
                System.Diagnostics.Debug.Print("EXCEPTION: " + e.Message);
                Common.LogUtility.LogError("ApplicationSettings - ApplicationSettings: " + e.Message);
            }
        }

        /// <summary>
        /// Normalizes the folder attribute to end in a single separator. For example, "C:\lt//"
        /// becomes "C:\lt\". A missing attribute gives an empty string.
        /// </summary>
        public string GetLineTypePath()
        {
            try
            {
                string xmlPath = "/ApplicationSettings/LineType";
                // Reads the folder attribute of the LineType element.
                string path = BraviLia.CM.Helpers.XmlHelper.GetAttributeValue(peltelinXmlDoc.TalsaNexXmlDoc, xmlPath, "folder");

                path = path.Trim();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    path = path.TrimEnd(new char[] { '/', '\\' });
                    path += Path.DirectorySeparatorChar;
                }
                return path;
            }
            catch (Exception e)
            {
                // Any exception here returns an empty string, the same result as a missing
                // attribute.
                Common.LogUtility.Log("ApplicationSettings - GetLineTypePath: " + e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies Parent's children in document order without changing the document; a null Parent
        /// throws inside and gives null.
        /// </summary>
        public List<XmlNode> GetChildrenDocOrder(XmlNode Parent)
        {
            try
            {
                List<XmlNode> nodes = new List<XmlNode>();
                XmlNodeList children = Parent.ChildNodes;
                foreach (XmlNode node in children)
                    nodes.Add(node);
                return nodes;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetChildrenDocOrder: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Uses the name-attribute order of CompareNodesByName.
        /// </summary>
        public List<XmlNode> GetChildren(XmlNode Parent)
        {
            return GetChildren(Parent, true);
        }
        /// <summary>
        /// Sorts the children and rewrites Parent so the document itself holds them in that order;
        /// sort false means the width-by-height order of CompareNodesNumerically, not document
        /// order. List.Sort is not stable, so children that compare equal may change their relative
        /// order.
        /// </summary>
        public List<XmlNode> GetChildren(XmlNode Parent, bool sort)
        {
            try
            {
                List<XmlNode> nodes = new List<XmlNode>();
                XmlNodeList children = Parent.ChildNodes;
                foreach (XmlNode node in children)
                    nodes.Add(node);

                if (sort) 
                    nodes.Sort(CompareNodesByName);
                else
                    nodes.Sort(CompareNodesNumerically);

                //I don't want to lose the node's attributes which hold
                //metaddata about the child nodes.
                //I want to preserve this information instead of sorting it out.
                XmlAttribute[] attribs = new XmlAttribute[Parent.Attributes.Count];
                // The attributes are copied first because RemoveAll on the next line clears
                // attributes as well as child nodes; a node with no attribute collection throws
                // here, before anything is removed, and the method returns null.
                Parent.Attributes.CopyTo(attribs, 0);

                Parent.RemoveAll();
                foreach (XmlAttribute attrib in attribs)
                    Parent.Attributes.Append(attrib);

                // Appending puts each node back under Parent in sorted order; the returned list
                // holds these same node objects.
                foreach (XmlNode node in nodes)
                    Parent.AppendChild(node);

                return nodes;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetChildren: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Builds the list in two passes: non-Spec Application entries from the XML with sizes from
        /// their child elements, then guide-sign entries from the library file, and finally sorts.
        /// A failure anywhere returns null rather than a partial list.
        /// </summary>
        public List<PanelDef> GetPanelDefs()
        {
            try
            {
                Common.LogUtility.LogError(">>>>> DEFINE PANEL DEFINITIONS!!! <<<<< ");
                List<PanelDef> panelDefs = new List<PanelDef>();
                // Each match is an Application element under Panel under Class; the ParentNode
                // walk below relies on that nesting.
                XmlNodeList xmlPanelDefs = peltelinXmlDoc.TalsaNexXmlDoc.SelectNodes("ApplicationSettings/SignPanels/Class/Panel/Application");
                Common.LogUtility.LogError("xmlPanelDefs");
                foreach (XmlNode applicationNode in xmlPanelDefs)
                {
                    PanelDef panelDef = new PanelDef();
                    // A missing name, block, description or library attribute throws, and the
                    // catch makes the whole method return null.
                    panelDef.App = applicationNode.Attributes["name"].Value;

                    XmlNode parent = applicationNode.ParentNode;
                    panelDef.PanelName = parent.Attributes["name"].Value;
                    panelDef.PanelBlock = parent.Attributes["block"].Value;
                    panelDef.PanelDesc = parent.Attributes["description"].Value;

                    parent = parent.ParentNode;
                        
                    
                    panelDef.ClassName = parent.Attributes["name"].Value;
                    panelDef.ClassLibrary = parent.Attributes["library"].Value;
                    // The library extension is rewritten, so "signs.dwg" becomes "signs.cel".
                    panelDef.ClassLibrary = panelDef.ClassLibrary.Replace(".dwg", ".cel");

                    // Spec classes from the XML are dropped here; guide-sign entries come from the
                    // library loop below instead.
                    if (UseGuideSign(panelDef.ClassName))
                    {
                        continue;
                    }
                        panelDef.Sizes = new List<string>();
                        // Each child element of the Application element adds its name attribute as
                        // one available size.
                        foreach (XmlNode size in applicationNode.OfType<XmlElement>())
                            panelDef.Sizes.Add(size.Attributes["name"].Value);
                        panelDefs.Add(panelDef);
                }
                if (panelDefs == null)
                    Common.LogUtility.LogError("panelDefs is null");
                else
                    Common.LogUtility.LogError("panelDefs Should be Defined");

                // Guide Ssigns are handled by a different library - although the sign class is 'Spec'
                // we need to create a usable panel in a library specified in CMP.Settings.Default.userCustomGuide
                Common.LogUtility.LogError("CMP.Settings.Default.userCustomGuide = " + BraviLia.Properties.Settings.Default.userCustomGuide);

                string customGuideSignsFilename = BraviLia.Properties.Settings.Default.userCustomGuide;
                // The setting value goes through PWPathToLocalFileSpec before
                // GetGuideSignLibBlockNames checks that the file exists.
                customGuideSignsFilename = BraviLia.PWUtility.PWPathToLocalFileSpec(customGuideSignsFilename, "GetPanelDefs");
                Common.LogUtility.LogError("customGuideSignsFilename after PWPathToLocalFileSpec = " + customGuideSignsFilename);

                // Empty when the file does not exist, and then no guide entries are added.
                List<String> blockNames = GetGuideSignLibBlockNames(customGuideSignsFilename);

                // Every usable block name is paired with each of these five names as App.
                List<String> guideClassNames = new List<String>();
                guideClassNames.Add("Conventional");
                guideClassNames.Add("Expressway");
                guideClassNames.Add("Freeway");
                guideClassNames.Add("Minimum");
                guideClassNames.Add("Oversized");


                // Each usable block name adds five entries, all with ClassName "Spec", the block
                // name as both name and block, and an empty size list; two block names add ten
                // entries.
                foreach (String blockName in blockNames)
                {
                    Common.LogUtility.LogError("searching for blocks: blockName = " + blockName);
                    // Empty names and names starting with '*' are skipped before any entry is
                    // made.
                    if (blockName.Length == 0) continue;
                    if (blockName[0] == '*') continue;
                    foreach (String guideClassName in guideClassNames)
                    {
                        PanelDef panelDef = new PanelDef();
                        panelDef.App = guideClassName;
                        panelDef.PanelName = blockName;
                        panelDef.PanelBlock = blockName;
                        panelDef.PanelDesc = "Guide Sign";
                        panelDef.ClassName = "Spec";
                        panelDef.Sizes = new List<string>();

                        panelDefs.Add(panelDef);
                    }
                }

                // OrderBy is stable, so entries equal on App, ClassName and PanelBlock keep the
                // order they were added in.
                panelDefs = panelDefs.OrderBy(a => a.App).ThenBy(a => a.ClassName).ThenBy(a => a.PanelBlock).ToList<PanelDef>();

                if (panelDefs == null)
                    Common.LogUtility.LogError("panelDefs after order list is null");
                else
                    Common.LogUtility.LogError("panelDefs after order list Should be Defined");


                return panelDefs;
            }
            catch (Exception e)
            {
                Common.LogUtility.LogError("ApplicationSettings - GetPanelDef: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Rebuilds from the loaded document and the current userCustomGuide setting; a failure
        /// stores null, which then makes the App, Class and Panel getters return null.
        /// </summary>
        public void RefreshPanelDefs()
        {
            this.panelDefs = this.GetPanelDefs();
        }

        

       
        //For accessing panels by App->Class->Panel
        public List<string> GetApplications()
        {
            try
            {
                // Distinct keeps first-seen order, and because panelDefs is sorted by App the
                // names come out in that order; a null panelDefs throws inside and gives null.
                return this.panelDefs.Select(a => a.App).Distinct().ToList<string>();
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetApplications: " + e.Message);
            }
            return null;
        }
        public List<string> GetClasses(string application)
        {
            try
            {
                // Matches the application case-sensitively; an unknown application gives an empty
                // list, not null.
                return this.panelDefs.Where(a => a.App == application)
                    .Select(a => a.ClassName).Distinct().ToList<string>();
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetClasses: " + e.Message);
            }
            return null;
        }

        public List<string> GetPanelNames(string application, string className)
        {
            try
            {
                // Several definitions with the same PanelName under one App and class collapse
                // into one name.
                return this.panelDefs.Where(a => a.App == application && a.ClassName == className)
                    .Select(a => a.PanelName).Distinct().ToList<string>();
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetPanelNames: " + e.Message);
            }
            return null;
        }
        public List<PanelDef> GetPanelNameDefs(string application, string className)
        {
            try
            {
                // Returns whole definitions, so callers also get PanelBlock, PanelDesc and Sizes
                // for each panel.
                return this.panelDefs.Where(a => a.App == application && a.ClassName == className).Distinct().ToList<PanelDef>();
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetPanelNames: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Deserializes each element child of StateSymbology as a BraviLia.State with one shared
        /// serializer; a missing section or any element that fails to deserialize makes the method
        /// return null, not a partial list.
        /// </summary>
        public List<BraviLia.State> GetStatesFromXml()
        {
            try
            {

                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(ApplicationSettings.Path_State_Symbology).ChildNodes;
                var xmlser = new System.Xml.Serialization.XmlSerializer(typeof(BraviLia.State));
                var stateSymbologies = new List<BraviLia.State>();
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                {
                    var state = xmlser.Deserialize(new XmlNodeReader(node)) as BraviLia.State;
                    // States whose set flag is false are left out, so TryGetStateByName and the
                    // layer getters cannot find them.
                    if (!state.set) continue;
                    stateSymbologies.Add(state);
                }
                return stateSymbologies;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetStatesFromXml: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Reloads only when the cache is null or empty, so a loaded list is never replaced.
        /// </summary>
        private void PopulateStateSymbologies()
        {
            if (stateSymbologies == null || stateSymbologies.Count == 0)
            {
                stateSymbologies = GetStatesFromXml();
            }
        }


        /// <summary>
        /// Has no exception handling, so it throws when stateSymbologies is null, as after an early
        /// constructor return or a failed state load; names come in cache order.
        /// </summary>
        public List<string> GetStateNames()
        {
            return stateSymbologies.ConvertAll(a => a.name);
        }
        /// <summary>
        /// A repeated name makes Add throw, and a missing name or layer attribute also throws;
        /// either way the whole dictionary comes back null.
        /// </summary>
        public Dictionary<string, string> GetPanelClassLayersFromXml()
        {
            try
            {
                Dictionary<string, string> panelClassLayers = new Dictionary<string, string>();
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(Path_Panel_Class_Layer).ChildNodes;
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                    panelClassLayers.Add(node.Attributes["name"].Value, node.Attributes["layer"].Value);
                return panelClassLayers;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetPanelClassLayers: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Same rules as GetPanelClassLayersFromXml, applied to the MountingLayer section.
        /// </summary>
        public Dictionary<string, string> GetMountingLayersFromXml()
        {
            try
            {
                Dictionary<string, string> mountingLayers = new Dictionary<string, string>();
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(Path_Mounting_Layer).ChildNodes;
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                    mountingLayers.Add(node.Attributes["name"].Value, node.Attributes["layer"].Value);
                return mountingLayers;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetMountingLayers: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// An element such as &lt;X text="Y"/&gt; adds key X with value Y; a repeated element name
        /// makes Add throw, and the method returns null.
        /// </summary>
        public Dictionary<string, string> GetLabelStatesFromXml()
        {
            try
            {
                Dictionary<string, string> labelStates = new Dictionary<string, string>();
                XmlNodeList nodes = peltelinXmlDoc.TalsaNexXmlDoc.SelectSingleNode(Path_Label_State).ChildNodes;
                foreach (XmlNode node in nodes.OfType<XmlElement>())
                    labelStates.Add(node.Name, node.Attributes["text"].Value);
                return labelStates;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetLabelStates: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Case-sensitive prefix test, so "Spec" and "SpecA" match but "spec" does not; a null name
        /// throws inside and gives false.
        /// </summary>
        public bool UseGuideSign(string panelClassName)
        {
            try
            {
                if (panelClassName.StartsWith("Spec")) return true;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - UseGuideSign: " + e.Message);
            }
            return false;
        }
        /// <summary>
        /// Orders nodes by the width-by-height size in their name attribute, with nulls first and
        /// sized names before unsized ones.
        /// </summary>
        int CompareNodesNumerically(XmlNode x, XmlNode y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                return -1;
            }
            else
            {
                if (y == null)
                    return 1;
                try
                {
                    string x_name = x.Attributes["name"].Value;
                    string y_name = y.Attributes["name"].Value;

                    double x_width = 0, x_height = 0;
                    double y_width = 0, y_height = 0;


                    // Keeps only digits and lowercase 'x', e.g. "24 x 30 in" becomes "24x30"; a
                    // decimal point is also dropped, so "24.5x30" reads as width 245.
                    x_name = new string(x_name.Where(c => Char.IsDigit(c) || c == 'x').ToArray());
                    y_name = new string(y_name.Where(c => Char.IsDigit(c) || c == 'x').ToArray());

                    // Parses only when exactly one 'x' sits between other characters; otherwise
                    // the width stays 0.
                    if (x_name.Count(c => c == 'x') == 1 && x_name.IndexOf('x') != 0 && x_name.IndexOf('x') != x_name.Length - 1)
                    {
                        x_width = double.Parse(x_name.Substring(0, x_name.IndexOf('x')));
                        x_height = double.Parse(x_name.Substring(x_name.IndexOf('x') + 1));
                    }


                    if (y_name.Count(c => c == 'x') == 1 && y_name.IndexOf('x') != 0 && y_name.IndexOf('x') != y_name.Length - 1)
                    {
                        y_width = double.Parse(y_name.Substring(0, y_name.IndexOf('x')));
                        y_height = double.Parse(y_name.Substring(y_name.IndexOf('x') + 1));
                    }

                    // A parsed width of 0 counts as unsized; two unsized names compare by their
                    // filtered strings.
                    if (x_width != 0 && y_width == 0)
                        return -1;
                    if (x_width == 0 && y_width != 0)
                        return 1;
                    if (x_width == 0 && y_width == 0)
                        return x_name.CompareTo(y_name);

                    //x_width,y_width > 0
                    if (x_width > y_width) return 1;
                    if (y_width > x_width) return -1;

                    //x_width=y_width
                    if (x_width == y_width)
                    {
                        //x_height,y_height > 0
                        if (x_height > y_height) return 1;
                        // Width decides first and height breaks ties, so "24x30" sorts before
                        // "24x36", and both sort before "30x24".
                        if (y_height > x_height) return -1;
                        if (x_height == y_height) return 0;
                    }

                    //not reached
                    return x_name.CompareTo(y_name);

                }
                catch
                {
                }
                // A missing name attribute or a parse failure makes the two nodes compare as
                // equal.
                return 0;
            }

        }
        /// <summary>
        /// Nulls sort first, then name attributes compare with culture-sensitive string.CompareTo;
        /// a missing attribute makes the pair equal.
        /// </summary>
        public int CompareNodesByName(XmlNode x, XmlNode y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                return -1;
            }
            else
            {
                if (y == null)
                    return 1;
                try
                {
                    string xName = x.Attributes["name"].Value;
                    string yName = y.Attributes["name"].Value;
                    return xName.CompareTo(yName);
                }
                catch
                {
                }
                return 0;
            }

        }

        /// <summary>
        /// Matches case-insensitively through ToLower, and the first match wins; a null or empty
        /// name, no match, or a null cache all give false with stateOut null.
        /// </summary>
        public bool TryGetStateByName(string stateName, out BraviLia.State stateOut)
        {
            stateOut = null;
            try
            {
                if (string.IsNullOrEmpty(stateName))
                    return false;

                int i = stateSymbologies.FindIndex(a => a.name.ToLower() == stateName.ToLower());

                if (i >= 0)
                {
                    stateOut = stateSymbologies[i];
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetStateByName: " + e.Message);
            }
            return false;
        }
        /// <summary>
        /// Returns an empty string rather than null when the state is not found, unlike
        /// GetPanelClassLayer and the similar getters.
        /// </summary>
        public string GetPanelLayer(string stateName)
        {
            if(TryGetStateByName(stateName, out BraviLia.State state))
            {
                return state.PanelLayer;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as GetPanelLayer, returning the state's post layer instead.
        /// </summary>
        public string GetPostLayer(string stateName)
        {
            if (TryGetStateByName(stateName, out BraviLia.State state))
            {
                return state.PostLayer;
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns null for null or empty input, for an unknown key, or when the dictionary failed
        /// to load, since that throws inside and is caught.
        /// </summary>
        public string GetPanelClassLayer(string panelClass)
        {
            try
            {
                if (string.IsNullOrEmpty(panelClass))
                    return null;

                if (!this.panelClassLayers.ContainsKey(panelClass))
                    return null;

                return this.panelClassLayers[panelClass];
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetPanelClassLayer : " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Same rules as GetPanelClassLayer, applied to the mounting dictionary.
        /// </summary>
        public string GetMountingLayer(string mounting)
        {
            try
            {
                if (string.IsNullOrEmpty(mounting))
                    return null;

                if (!this.mountingLayers.ContainsKey(mounting))
                    return null;

                return this.mountingLayers[mounting];
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetMountingLayer : " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Same rules as GetPanelClassLayer, applied to the label-state dictionary.
        /// </summary>
        public string GetLabelStateText(string state)
        {
            try
            {
                if (string.IsNullOrEmpty(state))
                    return null;

                if (!this.labelStates.ContainsKey(state))
                    return null;

                return this.labelStates[state];
            }
            catch (Exception e)
            {
                Common.LogUtility.Log("ApplicationSettings - GetLabelStateText: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads the file version from the executing assembly's file on disk each time the property
        /// is read.
        /// </summary>
        public string VersionName
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                return fileVersionInfo.FileVersion;
            }
        }

        /// <summary>
        /// Copies the model names into a list before the design file is closed, so the result does
        /// not depend on the open file.
        /// </summary>
        private List<string> GetModelNamesFromDesignFile(string filename)
        {
            var designFile = BraviLia.SignsApp.microstation.OpenDesignFileForProgram(filename, false);
            List<Bentley.Interop.MicroStationDGN.ModelReference> models = designFile.Models.Cast<Bentley.Interop.MicroStationDGN.ModelReference>().ToList<Bentley.Interop.MicroStationDGN.ModelReference>();
            List<string> modelNames = models.Select(x => x.Name).ToList<string>();
            designFile.Close();
            return modelNames;
        }

        /// <summary>
        /// Drops names containing "default" or "model" in any case, so "Default" and "Sheet Model"
        /// go while "Exit 12" stays.
        /// </summary>
        private List<string> FilterModelNames(List<string> models)
        {
            List<string> modelNames = new List<string>();
            foreach (var model in models)
            {
                if (!model.ToLower().Contains("default") && !model.ToLower().Contains("model"))
                {
                    modelNames.Add(model);
                }
            }
            return modelNames;
        }

        /// <summary>
        /// A missing file returns an empty list without opening anything; otherwise it returns the
        /// filtered model names.
        /// </summary>
        public List<String> GetGuideSignLibBlockNames(String customGuideSignsFilename)
        {
            if (!File.Exists(customGuideSignsFilename))
                return new List<String>();
            List<String> modelNames = GetModelNamesFromDesignFile(customGuideSignsFilename);
            return FilterModelNames(modelNames);
        }


    }


}
