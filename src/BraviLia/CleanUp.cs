/*
 * Finds and removes problem sign elements in the active model. These are assemblies and posts
 * whose names repeat, labels that share a sign id, labels whose id matches no cell, and assemblies
 * or posts whose alignment no longer exists. Each Get method scans the model's graphic elements,
 * wraps each element in an item-type class and uses only those with an applied item. On any
 * exception it logs the error and returns an empty list. The Remove methods delete one element
 * found by id. The Focus methods clear highlights, highlight the element and move a configured
 * view so the element sits at its centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BentleyApplication = Bentley.MicroStation;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Common;
using Bentley.MstnPlatformNET;

namespace BraviLia
{
    /// <summary>
    /// The class holds no state, so every call reads the active model again.
    /// </summary>
    class CleanUp
    {
        internal CleanUp() { }

        //loop through sign models to detect duplications of sign assemblies
        internal List<ElementId> GetDuplicateAssemblies()
        {
            // This works in two passes. The first collects non-blank assembly names and keeps
            // those seen more than once. The second returns every element carrying one of those
            // names, so all copies are reported, including the first. With names A1, A1 and B2,
            // the list becomes [A1] and both A1 elements are returned.
            try
            {
                List<string> assemblyNames = new List<string>();
                List<ElementId> duplicateIds = new List<ElementId>();

                // The same collection is enumerated twice, and each element is wrapped again in
                // the second pass.
                ModelElementsCollection elements = SignsApp.GetActiveDgnModel().GetGraphicElements();
                foreach (Element element in elements)
                {
                    AssemblyItemType item = new AssemblyItemType(element);
                    if (item.IsValid)
                    {
                        string assemblyName = item.Name;
                        // Blank and whitespace-only names are skipped, but names are grouped and
                        // compared untrimmed, so " A1" and "A1" count as different names.
                        if (assemblyName.Trim().Length > 0)
                        {
                            assemblyNames.Add(assemblyName);
                        }
                    }
                }

                // Grouping uses default string equality, so the match is case-sensitive.
                assemblyNames = assemblyNames.GroupBy(x => x).Where(group => group.Count() > 1).Select(group => group.Key).ToList();

                foreach (Element element in elements)
                {
                    AssemblyItemType item = new AssemblyItemType(element);
                    if (item.IsValid)
                    {
                        string assemblyName = item.Name;
                        if (assemblyName.Trim().Length > 0)
                        {
                            foreach (string aName in assemblyNames)
                            {
                                // Matching is by equality, so if "A1" is repeated, "A10" is not
                                // reported.
                                if (assemblyName == aName)
                                {
                                    duplicateIds.Add(element.ElementId);
                                    break;
                                }
                            }
                        }
                    }
                }

                return duplicateIds;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - GetDuplicateAssemblies: " + ex.Message);
            }
            return new List<ElementId>();
        }

        //loop through sign models to detect duplications of sign posts
        internal List<ElementId> GetDuplicatePosts()
        {
            // This follows the same two-pass scheme as GetDuplicateAssemblies, keyed on each
            // post's AssemblyName, so every post sharing an AssemblyName with another post is
            // reported.
            try
            {
                List<string> postNames = new List<string>();
                List<ElementId> duplicateIds = new List<ElementId>();
                ModelElementsCollection elements = SignsApp.GetActiveDgnModel().GetGraphicElements();
                foreach (Element element in elements)
                {
                    PostItemType item = new PostItemType(element);
                    if (item.IsValid)
                    {
                        string postName = item.AssemblyName;
                        if (postName.Trim().Length > 0)
                        {
                            postNames.Add(postName);
                        }
                    }
                }

                // Only names that occur more than once remain.
                postNames = postNames.GroupBy(x => x).Where(group => group.Count() > 1).Select(group => group.Key).ToList();

                foreach (Element element in elements)
                {
                    PostItemType item = new PostItemType(element);
                    if (item.IsValid)
                    {
                        string postName = item.AssemblyName;
                        if (postName.Trim().Length > 0)
                        {
                            foreach (string pName in postNames)
                            {
                                if (postName == pName)
                                {
                                    duplicateIds.Add(element.ElementId);
                                    break;
                                }
                            }
                        }
                    }
                }
                return duplicateIds;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - GetDuplicatePosts: " + ex.Message);
            }

            return new List<ElementId>();
        }

        //loop through sign labels to detect duplications
        internal List<ElementId> GetSameSignLabels()
        {
            // The first pass parses each label's Id as a long and groups the resulting ids. The
            // second pass reports every label whose trimmed Id text equals one of the ids seen
            // more than once.
            try
            {
                List<ElementId> signIds = new List<ElementId>();
                List<ElementId> duplicateIds = new List<ElementId>();

                ModelElementsCollection elements = SignsApp.GetActiveDgnModel().GetGraphicElements();
                foreach (Element element in elements)
                {
                    LabelItemType labelItem = new LabelItemType(element);
                    // A label with an empty or non-numeric Id is skipped; it belongs to no sign
                    // (GetOrphanedLabels reports it).
                    if (labelItem.IsValid && long.TryParse(labelItem.Id, out long eId))
                    {
                        ElementId id = new ElementId(ref eId);
                        signIds.Add(id);
                    }
                }

                // The grouped ids are distinct, so in the second pass a label matches at most one
                // of them.
                signIds = signIds.GroupBy(x => x).Where(group => group.Count() > 1).Select(group => group.Key).ToList();

                foreach (Element element in elements)
                {
                    LabelItemType labelItem = new LabelItemType(element);
                    if (labelItem.IsValid)
                    {
                        string eId = labelItem.Id;
                        // Labels whose Id is blank are skipped here as well.
                        if (eId.Trim().Length > 0)
                        {
                            foreach (ElementId signId in signIds)
                            {
                                // Whole match on the id text, so id 12 does not match label ids
                                // such as "123".
                                if (eId.Trim() == signId.ToString())
                                {
                                    duplicateIds.Add(element.ElementId);
                                }
                            }
                        }
                    }
                }

                return duplicateIds;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - GetSameSignLabels: " + ex.Message);
            }
            return new List<ElementId>();
        }

        //Removes a sign label by ElementId
        internal void RemoveSignLabels(ElementId signId)
        {
            try
            {
                // This is a linear search of the model. An unknown id does nothing, and errors are
                // logged.
                Element pickedElement = SignsApp.GetActiveDgnModel().GetGraphicElements().FirstOrDefault(x => x.ElementId == signId);
                if (pickedElement != null)
                {
                    pickedElement.DeleteFromModel();
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - RemoveSignLabels: " + ex.Message);
            }
        }


        //loop through label elements and check if the id exists in any sign and return missing parents ElementIds
        internal List<ElementId> GetOrphanedLabels()
        {
            // Every cell header's id is collected, along with the ids of its sub-elements that are
            // themselves cells. A label is orphaned when its Id is null or empty, or when the Id
            // is not among the collected ids.
            try
            {
                List<ElementId> orphanedLabels = new List<ElementId>();
                ModelElementsCollection elements = SignsApp.GetActiveDgnModel().GetGraphicElements();

                List<string> includedIds = new List<string>();
                foreach (Element element in elements)
                {
                    if (element.ElementType == Bentley.DgnPlatformNET.MSElementType.CellHeader)
                    { 
                        // The ids are kept as text, so a label's Id must match this text form
                        // exactly, with no extra spaces.
                        includedIds.Add(element.ElementId.ToString());

                        // The sub-elements are read through the interop model reference, so the
                        // cell header is fetched again by its 64-bit id.
                        var modelReference = SignsApp.microstation.ActiveModelReference;
                        long elementId = (long)element.ElementId;
                        var interopElement = modelReference.GetElementByID(ref elementId);
                        var cell = interopElement.AsCellElement();
                        var subElements = cell.GetSubElements();

                        subElements.Reset();
                        while (subElements.MoveNext())
                        {
                            if (subElements.Current.IsCellElement())
                            {
                                includedIds.Add(subElements.Current.ID64.ToString());
                            }
                        }
                    }        
                }
               

                foreach (Element element in elements)
                {
                    LabelItemType labelItem = new LabelItemType(element);
                    if (labelItem.IsValid)
                    {
                        if (string.IsNullOrEmpty(labelItem.Id))
                        {
                            orphanedLabels.Add(element.ElementId);
                        }
                        else
                        {
                            // includedIds is a list, so each check is a linear scan over all
                            // collected ids.
                            if (!includedIds.Contains(labelItem.Id))
                            {
                                orphanedLabels.Add(element.ElementId);
                            }
                        }
                    }
                }
                return orphanedLabels;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - GetOrphanedLabels: " + ex.Message);
            }
            return new List<ElementId>();
        }

        //Removes a sign label by ElementId
        internal void RemoveLabel(ElementId labelId)
        {
            try
            {
                // This is the same lookup and delete as RemoveSignLabels.
                Element pickedElement = SignsApp.GetActiveDgnModel().GetGraphicElements().FirstOrDefault(x => x.ElementId == labelId);
                if (pickedElement != null)
                {
                    pickedElement.DeleteFromModel();
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - RemoveLabel: " + ex.Message);
            }
        }

        //Removes a sign by ElementId
        internal void RemoveElementId(ElementId eId)
        {
            try
            {
                // This is the same lookup and delete as RemoveLabel, but errors are logged under
                // the RemoveAssembly name.
                Element pickedElement = SignsApp.GetActiveDgnModel().GetGraphicElements().FirstOrDefault(x => x.ElementId == eId);
                if (pickedElement != null)
                {
                    pickedElement.DeleteFromModel();
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - RemoveAssembly: " + ex.Message);
            }
        }


        //loop through Assemblies and check if the Alignment still exists
        internal List<ElementId> GetAssembliesWithMissingAlignment()
        {
            // Assemblies are checked first, then posts. Each is reported when its Alignment is
            // non-blank and AlignmentUtility cannot find that alignment. A blank Alignment is
            // never reported.
            try
            {
                List<ElementId> orphanedAssemblies = new List<ElementId>();
                ModelElementsCollection elements = SignsApp.GetActiveDgnModel().GetGraphicElements();

                foreach (Element element in elements)
                {
                    AssemblyItemType assemblyItem = new AssemblyItemType(element);
                    if (assemblyItem.IsValid)
                    {
                        if (!string.IsNullOrWhiteSpace(assemblyItem.Alignment) && !AlignmentUtility.AlignmentExists(assemblyItem.Alignment))
                        {
                            orphanedAssemblies.Add(element.ElementId);
                        }
                    }
                }

                foreach (Element element in elements)
                {
                    PostItemType postItem = new PostItemType(element);
                    if (postItem.IsValid)
                    {
                        if (!string.IsNullOrWhiteSpace(postItem.Alignment) && !AlignmentUtility.AlignmentExists(postItem.Alignment))
                        {
                            orphanedAssemblies.Add(element.ElementId);
                        }
                    }
                }
  
                return orphanedAssemblies;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - GetAssembliesWithMissingAlignment: " + ex.Message);
            }
            return new List<ElementId>();
        }

        //Zoom and snap label line to center of active view
        private void ZoomLabelElement(Element e)
        {
            // The view number comes from userZoomView, with a default of 4. A value outside 1 to
            // 8, such as "12", falls back to 4, and a blank setting keeps 4. A non-numeric setting
            // makes Convert.ToInt32 throw, and the calling Focus method catches and logs it.
            int viewIndex = 4;
            if (BraviLia.Properties.Settings.Default.userZoomView.Trim().Length > 0)
            {
                viewIndex = Convert.ToInt32(BraviLia.Properties.Settings.Default.userZoomView);
                if (viewIndex < 1 || viewIndex > 8) viewIndex = 4;
            }

            // eCenter receives the element's snap origin through its text query interface, and
            // zoomTo becomes the new view origin.
            DPoint3d eCenter = new DPoint3d(0.0, 0.0, 0.0);
            DPoint3d zoomTo = new DPoint3d(0.0, 0.0, 0.0);

            ((DisplayableElement)TextQuery.GetAsTextQuery(e)).GetSnapOrigin(out eCenter);

            ViewGroupCollection viewGroups = SignsApp.GetActiveDgnFile().GetViewGroups();

            ViewGroup vGroup = viewGroups.GetActive();
            ViewInformation vi = viewGroups.GetActiveViewInformation(viewIndex);
            // The view keeps its extent (units of resolution) and its origin moves so that the
            // snap origin is at the centre of the view.
            DPoint3d uorCenter = PlacementGuide.ToUor(eCenter);
            // With the centre at X 1000 and Delta.X 400, the origin X becomes 800, so the view
            // spans 800 to 1200. Y and Z are centred the same way.
            zoomTo.X = uorCenter.X - vi.Delta.X / 2.0;
            zoomTo.Y = uorCenter.Y - vi.Delta.Y / 2.0;
            zoomTo.Z = uorCenter.Z - vi.Delta.Z / 2.0;
            vi.SetGeometry(zoomTo, vi.Delta, vi.Rotation);
            // The changed view information is set back on the active view group at the same index
            // and then saved.
            vGroup.SetViewInformation(vi, viewIndex);
            vGroup.SaveChanges();
        }

        //Zoom and snap sign line to center of active view
        internal void FocusSignLabels(ElementId signId)
        {
            try
            {
                // Highlights are cleared first so that only the picked element stays highlighted.
                // Any failure, including an id that is not found, ends in the log.
                TalsaNex.RemoveAllHighlightsFromDrawing();
                Element pickElement = SignsApp.GetActiveDgnModel().GetGraphicElements().FirstOrDefault(x => x.ElementId == signId);

                TalsaNex.HighlightElement(pickElement);

                ZoomLabelElement(pickElement);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - FocusSignLabels: " + ex.Message);
            }
        }

        //Zoom and snap label line to center of active view
        internal void FocusLabel(ElementId labelId)
        {
            try
            {
                // This does the same as FocusSignLabels for a label id.
                TalsaNex.RemoveAllHighlightsFromDrawing();
                Element pickElement = SignsApp.GetActiveDgnModel().GetGraphicElements().FirstOrDefault(x => x.ElementId == labelId);

                TalsaNex.HighlightElement(pickElement);

                ZoomLabelElement(pickElement);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - FocusLabel: " + ex.Message);
            }
        }

        //Zoom and snap Element to center of active view
        internal void FocusElement(ElementId eId)
        {
            try
            {
                // This does the same as FocusLabel for any element id, but errors are logged under
                // the FocusAssembly name.
                TalsaNex.RemoveAllHighlightsFromDrawing();
                Element pickElement = SignsApp.GetActiveDgnModel().GetGraphicElements().FirstOrDefault(x => x.ElementId == eId);

                TalsaNex.HighlightElement(pickElement);

                ZoomLabelElement(pickElement);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - FocusAssembly: " + ex.Message);
            }
        }

        //Change to View mode when an Assembly with the name exists
        internal void ViewAssembly(string assemblyName)
        {
            try
            {
                // This only switches TalsaNex.Mode to "View" when an assembly with exactly this
                // name exists. The name is used for nothing else here.
                if (!TalsaNex.Assemblies.Any(a => a.Name == assemblyName))
                {
                    return;
                }

                TalsaNex.Mode = "View";         
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CleanUp - ViewAssembly: " + ex.Message);
            }
        }
    }
}
