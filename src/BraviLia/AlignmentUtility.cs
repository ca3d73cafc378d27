/*
 * Looks up civil alignments by searching the active model first and then each attachment whose
 * file is present, opening and disposing one ConsensusConnection per model. Names drive most
 * lookups: GetAlignmentName gives the plain name when the alignment sits in the active file, model
 * and logical name, and otherwise a colon-joined four-part name. The name-based searches switch to
 * that qualified form when the requested name contains a colon. SetCurrentAlignmentFromName stores
 * its match in shared TalsaNex state, which CurrentAlignmentDefined, CurrentAlignmentName and
 * SetCurrentAlignmentElements read afterwards, so it has to run before them. SetAlignmentNames
 * fills a list with the names of baseline and centerline alignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BE = Bentley.Interop.MicroStationDGN;
using BentleyM = Bentley.Interop.MicroStationDGN;

using DB2 = Bentley.DgnPlatformNET;
using DE = Bentley.DgnPlatformNET.Elements;
using D2 = Bentley.DgnPlatformNET;
using Cif = Bentley.CifNET;
using Bentley.DgnPlatformNET;
using Bentley.CifNET.SDK;
using Bentley.CifNET.SDK.Edit;
using Bentley.CifNET.GeometryModel.SDK;
using System.Drawing;
using System.Windows.Media;
using Color = System.Drawing.Color;
using System.Windows;
using Bentley.DgnPlatformNET.Elements;

namespace BraviLia
{
    public static class AlignmentUtility
    {
        /// <summary>
        /// Builds the alignment from the element, or from its parent when it has one. It tries the
        /// active model and then each attachment that passes the filter, in the order returned, and
        /// the first non-null result wins. It returns null for a null element or when nothing
        /// matches.
        /// </summary>
        public static Cif.GeometryModel.SDK.Alignment CreateFromElement(D2.Elements.Element element)
        {

            if (element == null)
            {
                return null;
            }

            // If unable to find signs alignment in active conversation connection, check referenced alignments 


            // first check the active model, but don't throw
            using (var conn = new ConsensusConnection(Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModelRef()))
            {
                Cif.GeometryModel.SDK.Alignment al = null;

                // An element that has a parent is resolved through that parent; otherwise the
                // element itself is used. The attachment loop below makes the same choice.
                if (element.ParentElement == null)  // if this is the parent element, is already set as if pre 24.0.0.15
                {
                    al = Cif.GeometryModel.SDK.Alignment.CreateFromElement(conn, element);
                }
                else                                // we want the parent element which is the alignment
                {
                    al = Cif.GeometryModel.SDK.Alignment.CreateFromElement(conn, element.ParentElement);
                }

                // A null result here is not an error: control falls through to the attachment
                // search.
                if (null != al)
                {
                    return al;
                }
            }

            // DgnAttachmentFilter drops attachments whose file is missing before any connection is
            // opened on them.
            var attachments = Common.DesignModelUtility.GetFilteredDgnAttachmentsFromActiveDgnModel(DgnAttachmentFilter);
            // Now check the attachments
            foreach (var attachment in attachments)
            {
                // Each attachment gets its own connection, which is disposed when the using block
                // ends, including on the early return.
                using (var conn = new ConsensusConnection(attachment))
                {
                    Cif.GeometryModel.SDK.Alignment alignment = null;

                    if (element.ParentElement == null)  // if this is the parent element, is already set as if pre 24.0.0.15
                    {
                        alignment = Cif.GeometryModel.SDK.Alignment.CreateFromElement(conn, element);
                    }
                    else                                // we want the parent element which is the alignment
                    {
                        alignment = Cif.GeometryModel.SDK.Alignment.CreateFromElement(conn, element.ParentElement);
                    }

                    if (null != alignment)
                    {
                        return alignment;
                    }
                }
            }

            // we couldn't find the alignment
            return null;

        }

        /// <summary>
        /// Predicate passed to GetFilteredDgnAttachmentsFromActiveDgnModel by every attachment
        /// search in this class; it keeps an attachment only when its file is not flagged as
        /// missing.
        /// </summary>
        public static bool DgnAttachmentFilter(DgnAttachment attachment)
        {
            return !attachment.IsMissingFile;
        }

        /// <summary>
        /// Sets the shared current alignment and its element id to the first match and returns
        /// true, or returns false and leaves them unchanged.
        /// </summary>
        public static bool SetCurrentAlignmentFromName(string name)
        {
            // See if the alignment is in the active model.
            using (var cc = new ConsensusConnection(Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModelRef()))
            {
                // All geometric models of the active connection are scanned in order, and the
                // first equal name returns. An alignment with the same name in a later model is
                // never reached.
                foreach (var gm in cc.GetAllGeometricModels())
                {
                    foreach (var al in gm.Alignments)
                    {
                        // In the active model the plain name is compared whole and case-sensitively,
                        // so "CL" does not match "CL-2".
                        if (al.Name == name)
                        {
                            // The alignment and its element id are set together;
                            // SetCurrentAlignmentElements later looks the element up by the
                            // alignment's own element id.
                            TalsaNex.CurrentAlignment = al;
                            TalsaNex.CurrentAlignmentElementId = al.Element.ElementId;
                            return true;
                        }
                    }
                }
            }

            // Not found in the active model, check the attachments
            var attachments = Common.DesignModelUtility.GetFilteredDgnAttachmentsFromActiveDgnModel(DgnAttachmentFilter);
            foreach (var attachment in attachments)
            {
                using (var cc = new ConsensusConnection(attachment))
                {
                    foreach (var gm in cc.GetAllGeometricModels())
                    {
                        foreach (var al in gm.Alignments)
                        {
                            // A name containing a colon is compared with the qualified form. For
                            // example, "Road.dgn:Design:Ref1:CL" matches only the alignment CL in
                            // model Design of Road.dgn with default logical name Ref1. Without a
                            // colon, the plain name is compared.
                            var currentAlignmentName = (name.Contains(":") == true) ? GetAlignmentName(al) : al.Name;

                            // Attachments are matched on the whole name case-insensitively, unlike the
                            // case-sensitive test in the active model above.
                            if (currentAlignmentName.ToLower() == name.ToLower())
                            {
                                TalsaNex.CurrentAlignment = al;
                                TalsaNex.CurrentAlignmentElementId = al.Element.ElementId;
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the shared value, so the answer changes whenever anything assigns
        /// TalsaNex.CurrentAlignment.
        /// </summary>
        public static bool CurrentAlignmentDefined => (TalsaNex.CurrentAlignment != null);

        /// <summary>
        /// Gives "" when no alignment is current, because GetAlignmentName returns "" for null.
        /// </summary>
        public static string CurrentAlignmentName => GetAlignmentName(TalsaNex.CurrentAlignment);

        /// <summary>
        /// The plain name is returned when the model name, default logical name and bare file name
        /// all equal those of the active model reference and design file. Otherwise the result is
        /// "file:model:logical:name". For example, CL in model Design of Road.dgn, attached as Ref1
        /// while Plan.dgn is active, gives "Road.dgn:Design:Ref1:CL". If any step throws, the error
        /// is logged and the plain name is returned.
        /// </summary>
        public static string GetAlignmentName(Cif.GeometryModel.SDK.Alignment alignment)
        {
            if (alignment == null)
            {
                return "";
            }

            try
            {

                var dgnmodel = alignment.DgnModel;
                var modelName = dgnmodel.GetModelInfo().Name;
                var logicalName = dgnmodel.GetModelInfo().DefaultRefLogical;
                var fileName = dgnmodel.GetDgnFile().GetFileName();

                // The directory is stripped so the result can be compared like for like with
                // ActiveDesignFile.Name below.
                var activeFileName = System.IO.Path.GetFileName(fileName);  // getting the filename from dgn result is a fully qualified path

                var alignmentName = alignment.Name;

                var activeDesignFileName = SignsApp.microstation.ActiveDesignFile.Name;

                var modelRef = SignsApp.microstation.ActiveModelReference;

                var activeModelName = modelRef.Name;
                var activeLogicalName = modelRef.DefaultLogicalName;

                // All three parts must match. A model of the same name in another file, or the
                // same model under another logical name, still gets the qualified form.
                if (modelName == activeModelName && logicalName == activeLogicalName && activeFileName == activeDesignFileName)
                {
                    return alignmentName;
                }
                else
                {
                    return string.Format("{0}:{1}:{2}:{3}", activeFileName, modelName, logicalName, alignmentName);
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so a failure degrades to the unqualified name
                // returned below.
                Common.LogUtility.LogEx(ex);
            }

            return alignment.Name;
        }

        /// <summary>
        /// A name without a colon is searched for by whole name in the active geometric model only;
        /// otherwise an exact match on the qualified name is required.
        /// </summary>
        public static Cif.GeometryModel.SDK.Alignment FindAlignmentByName(string name)
        {
            // For a plain name only the active geometric model is searched here. If it has no
            // match, the plain name is still compared with al.Name in every attachment below.
            if (name.Contains(":") == false)
            {
                var activeModel = ConsensusConnectionEdit.GetActive().GetActiveGeometricModel();

                // Having no active geometric model ends the search with null, and the attachments
                // are not checked.
                if (activeModel == null)
                {
                    return null;
                }

                foreach (var al in activeModel.Alignments)
                {
                    if (al.Name == name)
                    {
                        return al;
                    }
                }
            }

            // Not found in the active model, check the attachments
            var attachments = Common.DesignModelUtility.GetFilteredDgnAttachmentsFromActiveDgnModel(DgnAttachmentFilter);
            foreach (var attachment in attachments)
            {
                using (var cc = new ConsensusConnection(attachment))
                {
                    foreach (var gm in cc.GetAllGeometricModels())
                    {
                        foreach (var al in gm.Alignments)
                        {
                            var currentAlignmentName = (name.Contains(":") == true) ? GetAlignmentName(al) : al.Name;

                            // This comparison is case-sensitive, unlike the attachment test in
                            // SetCurrentAlignmentFromName, so the two methods can disagree on
                            // names that differ only in case.
                            if (name == currentAlignmentName)
                            {
                                return al;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Compares the names GetAlignmentName gives: the plain name in the active model, the
        /// qualified name in attachments.
        /// </summary>
        public static bool AlignmentExists(string name)
        {
            // The active model first, as SetCurrentAlignmentFromName searches it.
            using (var cc = new ConsensusConnection(Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModelRef()))
            {
                foreach (var gm in cc.GetAllGeometricModels())
                {
                    foreach (var al in gm.Alignments)
                    {
                        // For alignments in the active file and model, GetAlignmentName gives the
                        // plain name, so the plain name is what matches here.
                        if (name == GetAlignmentName(al))
                        {
                            return true;
                        }
                    }
                }
            }

            var attachments = Common.DesignModelUtility.GetFilteredDgnAttachmentsFromActiveDgnModel(DgnAttachmentFilter);
            foreach (var attachment in attachments)
            {
                using (var cc = new ConsensusConnection(attachment))
                {
                    foreach (var gm in cc.GetAllGeometricModels())
                    {
                        foreach (var al in gm.Alignments)
                        {
                            // Alignments in attachments usually get the qualified form. A plain
                            // name that SetCurrentAlignmentFromName would find in an attachment
                            // can therefore return false here.
                            var currentAlignmentName = GetAlignmentName(al);

                            if (name == currentAlignmentName)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when the alignment's feature name is exactly, case-sensitively, one of the
        /// "Alignment" feature definitions in the active edit connection.
        /// </summary>
        public static bool ValidAlignmentHardToPass(Cif.GeometryModel.SDK.Alignment alignment)
        {
            List<string> featureDefs = new List<string>();
            ConsensusConnectionEdit activeEdit = ConsensusConnectionEdit.GetActive();
            Cif.GeometryModel.SDK.Edit.FeatureDefinitionManager fdm = Cif.GeometryModel.SDK.Edit.FeatureDefinitionManager.Instance;
            featureDefs.AddRange(fdm.GetFeatureDefinitions(activeEdit, "Alignment"));
            featureDefs.Sort();

            return featureDefs.Contains(alignment.FeatureName);
        }

        public static bool ValidAlignment(Cif.GeometryModel.SDK.Alignment alignment)
        {
            // Only these two feature names pass, compared case-insensitively:
            // "Alignment\Centerline" passes and "Alignment\Baseline2" fails. Both the alignment
            // and its FeatureName must be non-null, because ToLower is called on FeatureName.
            if (alignment.FeatureName.ToLower() == "alignment\\baseline" ||
                alignment.FeatureName.ToLower() == "alignment\\centerline")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the Alignment item list of the given MainAssembly: it is cleared, an empty item
        /// is added, then baseline and centerline names come from the active model and then from
        /// each attachment. The list holds plain names, not GetAlignmentName's qualified form.
        /// </summary>
        public static void SetAlignmentNames(BraviLia.MainAssembly mainassembly)
        {
            mainassembly.Alignment.Items.Clear();
            // The empty item is always present first, even when no alignment qualifies.
            mainassembly.Alignment.Items.Add("");

            // Errors while reading feature definitions are logged and swallowed, so the list still
            // gets filled below.
            try
            {
                // First pass: fetch all the alignments from the active file
                List<string> featureDefs = new List<string>();
                ConsensusConnectionEdit activeEdit = ConsensusConnectionEdit.GetActive();
                Cif.GeometryModel.SDK.Edit.FeatureDefinitionManager fdm = Cif.GeometryModel.SDK.Edit.FeatureDefinitionManager.Instance;
                IEnumerable<string> fds = fdm.GetFeatureDefinitions(activeEdit, "Alignment");

                if (fds.Count() > 0)
                {
                    featureDefs.AddRange(fds);
                    featureDefs.Sort();
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            using (var cc = new ConsensusConnection(Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModelRef()))
            {
                foreach (var gm in cc.GetAllGeometricModels())
                {
                    foreach (var al in gm.Alignments)
                    {
                        // The duplicate test runs on the plain name before the feature test. An
                        // attachment alignment sharing a name with one already listed therefore
                        // appears only once.
                        if (!mainassembly.Alignment.Items.Contains(al.Name))
                        {
                            if (al.FeatureName.ToLower() == "alignment\\baseline" ||
                                al.FeatureName.ToLower() == "alignment\\centerline")
                            {
                                mainassembly.Alignment.Items.Add(al.Name);
                            }
                        }
                    }
                }
            }

            // Second pass: fetch all the alignments in referenced files
            var attachments = Common.DesignModelUtility.GetFilteredDgnAttachmentsFromActiveDgnModel(DgnAttachmentFilter);
            foreach (var attachment in attachments)
            {
                using (var cc = new ConsensusConnection(attachment))
                {
                    foreach (var gm in cc.GetAllGeometricModels())
                    {
                        foreach (var al in gm.Alignments)
                        {
                            if (!mainassembly.Alignment.Items.Contains(al.Name))
                            {
                                // The feature name of each attachment alignment not yet listed is
                                // logged, including those rejected just below.
                                Common.LogUtility.LogDebug("FeatureName = " + al.FeatureName);

                                // For now just look for centerline or baseline matches. Can add more
                                if (al.FeatureName.ToLower() == "alignment\\baseline" ||
                                    al.FeatureName.ToLower() == "alignment\\centerline")
                                {
                                    mainassembly.Alignment.Items.Add(al.Name);
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Hands the current alignment's geometry to TalsaNex.AlignmentSelection. The element is
        /// fetched through the interop layer by its id, and either its chainable sub-elements (when
        /// complex) or the element itself are collected. The method returns without changes when
        /// there is no current alignment, no element, or nothing chainable.
        /// </summary>
        public static void SetCurrentAlignmentElements()
        {
            if (null == TalsaNex.CurrentAlignment)
            {
                return;
            }

            var linear = Common.ElementUtility.GetElementByID64((long)TalsaNex.CurrentAlignment.Element.ElementId);
            if (null == linear)
            {
                return;
            }

            var elements = new List<BentleyM.ChainableElement>();
            if (linear.IsComplexElement())
            {
                // Reset puts the enumerator before the first member, so the MoveNext loop visits
                // each member once, in enumeration order.
                var iter = linear.AsComplexElement().GetSubElements();
                iter.Reset();
                while (iter.MoveNext())
                {
                    var mem = iter.Current;
                    var type = mem.Type;
                    var elementId = mem.ID;

                    // Members that are not chainable are skipped.
                    if (iter.Current.IsChainableElement())
                    {
                        elements.Add(iter.Current.AsChainableElement());
                    }
                }
            }
            else if (linear.IsChainableElement())
            {
                elements.Add(linear.AsChainableElement());
            }

            // An empty list returns early, leaving the selection as it was instead of clearing it.
            if (elements.Count() == 0)
            {
                return;
            }

            TalsaNex.AlignmentSelection.SetElements(elements, SignsApp.microstation);
        }

    }

}
