/*
 * Copies a sign assembly in place, using an identity transform, together with its labels, label
 * shapes and posts. All copies go into one new graphic group and are recorded in a Result. A fresh
 * private instance per call holds the working state. CopyAssemblyElementsForElementOperation runs
 * the steps in a fixed order: find the assembly, reserve the group number, read ids, load labels,
 * set the alignment, compute names, copy the assembly, rename panels, copy labels, then copy
 * posts. Calling Result.UpdateElementsAndDrawConnectorLines is left to the caller.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using BM = Bentley.Interop.MicroStationDGN;

namespace BraviLia
{
    public class CopyAssemblyOperation
    {
        /// <summary>
        /// When no assembly is found, the result keeps null names, group number 0, a null
        /// AssemblyItemTypeCopy and empty lists.
        /// </summary>
        public class Result
        {
            public string OldAssemblyName;
            public string NewAssemblyName;
            public uint GraphicGroupNumber;
            public AssemblyItemType AssemblyItemTypeCopy;
            public List<PostItemType> CopiedPostItemTypes = new List<PostItemType>();
            public List<Element> CopiedElements = new List<Element>();

            /// <summary>
            /// Each non-text copy is rewritten in the model with itself. A failure is logged per
            /// element, so one bad element does not stop the rest.
            /// </summary>
            private void UpdateCopiedElements()
            {
                foreach (var copiedElement in CopiedElements)
                {
                    try
                    {
                        if (Common.ElementUtility.IsText(copiedElement) == false)
                        {
                            copiedElement.ReplaceInModel(copiedElement);
                        }
                    }
                    catch (Exception ex)
                    {
                        Common.LogUtility.LogError("CopyAssemblyOperation.UpdateCopiedElements() " + ex.Message);
                    }
                }
            }

            private void DrawConnectorLines()
            {
                // Each line is drawn from the copied assembly to a copied post in the copy's
                // graphic group, so AssemblyItemTypeCopy must already be set.
                CopiedPostItemTypes.ForEach(pit =>
                {
                    Common.ElementUtility.DrawConnectorLine(AssemblyItemTypeCopy, pit, GraphicGroupNumber);
                });
            }

            public void UpdateElementsAndDrawConnectorLines()
            {
                // Elements are rewritten before the connector lines are drawn.
                UpdateCopiedElements();
                DrawConnectorLines();
            }
        }

        private Result result;
        private Element element;
        private TransformInfo transform;
        private AssemblyItemType assemblyItemType;
        private List<ConnectorItemType> allConnectorItemTypes;
        private List<PostItemType> postItemTypes = new List<PostItemType>();
        private Element assemblyElement;
        private List<string> assemblyAndPanelIds = new List<string>();
        private List<LabelItemType> labelItemTypes = new List<LabelItemType>();

        /// <summary>
        /// The constructor is private, so instances come only from CopyAssemblyElementsForElement
        /// and every call starts with fresh fields.
        /// </summary>
        private CopyAssemblyOperation()
        {
        }

        private bool TryToFindAndSetAssemblyElement()
        {
            // This uses allConnectorItemTypes, which must be loaded first.
            assemblyElement = Common.ElementUtility.FindAssemblyElementForElement(element, allConnectorItemTypes);
            return assemblyElement != null;
        }

        private void SetGraphicGroupNumber()
        {
            // Every copy made in this operation is given this number, so the copy forms a group of
            // its own, apart from the source.
            result.GraphicGroupNumber = (uint)SignsApp.microstation.UpdateGraphicGroupNumber();
        }

        private void SetAssemblyItemTypeAndPanelIds()
        {
            assemblyItemType = new AssemblyItemType(assemblyElement);
            assemblyAndPanelIds = Common.ElementUtility.GetAssemblyAndPanelIds(assemblyElement);
        }

        /// <summary>
        /// Both names are set before copying, because CopyAssemblyItemType,
        /// UpdateCopiedPanelAssemblyNames and CopyPosts all read NewAssemblyName.
        /// </summary>
        private void SetAssemblyNames()
        {
            result.OldAssemblyName = assemblyItemType.Name;
            result.NewAssemblyName = TalsaNex.GetNextAssemblyName(assemblyItemType.Name);
        }

        private void CopyAssemblyItemType()
        {
            result.AssemblyItemTypeCopy = Common.ElementUtility.Copy(assemblyItemType, transform, result.GraphicGroupNumber);
            result.AssemblyItemTypeCopy.Name = result.NewAssemblyName;
            result.CopiedElements.Add(result.AssemblyItemTypeCopy.Element);
        }

        private void UpdateCopiedPanelAssemblyNames()
        {
            // Children that are not valid panels are left untouched. Each valid panel gets the new
            // assembly name and cell name.
            foreach (var child in result.AssemblyItemTypeCopy.Element.GetChildren())
            {
                var panel = new PanelItemType(child);
                if (panel.IsValid)
                {
                    panel.AssemblyName = result.NewAssemblyName;
                    Common.ElementUtility.ChangeCellName(child, result.NewAssemblyName);
                }
            }
        }

        /// <summary>
        /// Maps a label's source id onto the copy. A label of the assembly itself maps to the
        /// copied assembly's id. A panel label is mapped by finding the source panel by id, then
        /// the copied panel at the same Location. The result is "" when either lookup fails.
        /// </summary>
        private string FindLabelSourceId(LabelItemType labelItemType, string id)
        {
            if (labelItemType.Id == assemblyItemType.Element.ElementId.ToString())
            {
                return result.AssemblyItemTypeCopy.Element.ElementId.ToString();

            }
            else
            {
                var panelItemType = Common.ElementUtility.FindPanelItemTypeForId(assemblyItemType, id);
                if (panelItemType != null)
                {
                    var location = panelItemType.Location;
                    var copiedPanelItemType = Common.ElementUtility.FindPanelItemTypeForLocation(result.AssemblyItemTypeCopy, location);
                    if (copiedPanelItemType != null)
                    {
                        return copiedPanelItemType.Element.ElementId.ToString();
                    }
                }
            }

            return string.Empty;
        }

        private void CopyLabels()
        {
            // Each assembly or panel id that has a label gets that label copied and repointed. Its
            // shape, if any, is copied too and pointed at the copied label.
            foreach (var id in assemblyAndPanelIds)
            {
                var labelItemType = Common.ElementUtility.FindLabelItemTypeForAssemblyId(id, labelItemTypes);
                if (labelItemType != null)
                {
                    var shapeItemType = Common.ElementUtility.FindShapeItemTypeForLabelItemType(labelItemType);
                    var copiedLabelItemType = Common.ElementUtility.Copy(labelItemType, transform, result.GraphicGroupNumber);

                    var newSourceId = FindLabelSourceId(labelItemType, id);
                    copiedLabelItemType.Id = newSourceId;
                    result.CopiedElements.Add(copiedLabelItemType.Element);

                    if (shapeItemType != null)
                    {
                        var copiedShapeItemType = Common.ElementUtility.Copy(shapeItemType, transform, result.GraphicGroupNumber);
                        copiedShapeItemType.LabelId = copiedLabelItemType.Element.ElementId.ToString();
                        result.CopiedElements.Add(copiedShapeItemType.Element);
                    }
                }
            }
        }

        private void CopyPosts()
        {
            // Posts are gathered from the source assembly element, not from the copy.
            postItemTypes = TalsaNex.FindAllPostsFromAssemblyElement(assemblyElement);

            foreach (var pit in postItemTypes)
            {
                var copiedPostItemType = Common.ElementUtility.Copy(pit, transform, result.GraphicGroupNumber);

                // Posts named after this assembly take its new name. Any other post gets the next
                // name derived from its own assembly name.
                if (pit.AssemblyName == assemblyItemType.Name)
                {
                    copiedPostItemType.AssemblyName = result.NewAssemblyName;
                }
                else
                {
                    copiedPostItemType.AssemblyName = TalsaNex.GetNextAssemblyName(pit.AssemblyName);
                }

                result.CopiedElements.Add(copiedPostItemType.Element);
                result.CopiedPostItemTypes.Add(copiedPostItemType);

                var labelItemType = Common.ElementUtility.FindLabelItemTypeForPostItemType(pit, labelItemTypes);

                if (labelItemType != null)
                {
                    var copiedLabelItemType = Common.ElementUtility.Copy(labelItemType, transform, result.GraphicGroupNumber);

                    // Post labels have an id set to the post element id, so instead of trying
                    // to find the new id when the label was copied, we can just look up the id
                    // of the copied post element.
                    copiedLabelItemType.Id = copiedPostItemType.Element.ElementId.ToString();
                    result.CopiedElements.Add(copiedLabelItemType.Element);

                    var shapeItemType = Common.ElementUtility.FindShapeItemTypeForLabelItemType(labelItemType);
                    if (shapeItemType != null)
                    {
                        var copiedShapeItemType = Common.ElementUtility.Copy(shapeItemType, transform, result.GraphicGroupNumber);

                        // The copied shape points to the copied label
                        copiedShapeItemType.LabelId = copiedLabelItemType.Element.ElementId.ToString();
                        result.CopiedElements.Add(copiedShapeItemType.Element);
                    }
                    
                }
                // The station is updated on every copied post, whether or not it had a label.
                Common.ElementUtility.UpdatePostAndLabelStation(copiedPostItemType.Element);
            }
        }

        private Result CopyAssemblyElementsForElementOperation(Element e)
        {
            result = new Result();
            element = e;
            // The identity transform places every copy at the same position as its source.
            transform = new TransformInfo(DTransform3d.Identity);
            allConnectorItemTypes = TalsaNex.FindConnectorItemTypeInActiveDgnModel();

            // Without an assembly element nothing is copied, and the caller receives the empty
            // result.
            if (TryToFindAndSetAssemblyElement() == false)
            {
                // return empty copy result
                return result;
            }

            SetGraphicGroupNumber();
            SetAssemblyItemTypeAndPanelIds();
            // Labels are loaded once here, before CopyLabels and CopyPosts search this list.
            labelItemTypes = Common.ElementUtility.FindLabelItemTypesFromActiveDgnModel();
            // The return value is ignored; if the lookup fails, whatever alignment was current
            // before stays current.
            AlignmentUtility.SetCurrentAlignmentFromName(assemblyItemType.Alignment);
            SetAssemblyNames();

            CopyAssemblyItemType();

            UpdateCopiedPanelAssemblyNames();
            CopyLabels();
            CopyPosts();

            return result;
        }

        public static Result CopyAssemblyElementsForElement(Element element)
        {
            var operation = new CopyAssemblyOperation();
            return operation.CopyAssemblyElementsForElementOperation(element);
        }
    }
}
