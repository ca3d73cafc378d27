/*
 * Returns the attachments of the model active at call time whose files are present and that pass a
 * caller-supplied predicate, in attachment order.
 */
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using System.Collections.Generic;

namespace Common
{
    public class DesignModelUtility
    {
        /// <summary>
        /// Walks the active model's attachments and calls the callback for each one in turn.
        /// </summary>
        private static void ForEachDgnAttachmentInActiveDgnModel(System.Action<DgnAttachment> onDgnAttachment)
        {
            DgnModel hModel = Session.Instance.GetActiveDgnModel();
            IEnumerable<DgnModelRef> mRefs = hModel.GetDgnAttachments();

            foreach (DgnModelRef mRef in mRefs)
            {
                DgnAttachment attachment = mRef.AsDgnAttachment();

                // Attachments with a missing file are skipped, so neither the callback nor the
                // filter ever sees them.
                if (attachment.IsMissingFile)
                {
                    continue; // dummy attachment
                }
                onDgnAttachment(attachment);
            }
        }

        /// <summary>
        /// Builds a new list on each call; it is empty when nothing matches or there are no
        /// attachments.
        /// </summary>
        public static List<DgnAttachment> GetFilteredDgnAttachmentsFromActiveDgnModel(System.Predicate<DgnAttachment> dgnAttachmentFilter)
        {
            List<DgnAttachment> filteredAttachments = new List<DgnAttachment>();

            ForEachDgnAttachmentInActiveDgnModel(attachment => 
            {
                if (dgnAttachmentFilter(attachment))
                {
                    filteredAttachments.Add(attachment);
                }
            });
            return filteredAttachments;
        }
    }
}
