using BraviLia.VersionTools.Validators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviLia.VersionTools.Updaters
{
    public class ConnectorUpdater
    {
        private static void Log(string msg)
        {
            Common.LogUtility.LogError("ConnectorUpdater: " + msg);
        }

        // use this method after confirming that deletion is the right action.
        private static void DeleteConnectorsAndLog(IEnumerable<ConnectorItemType> connectors, string logMsg)
        {
            // Each delete is immediate. The count is taken after the loop, so connectors is
            // enumerated twice.
            foreach (ConnectorItemType connector in connectors) connector.Element.DeleteFromModel();
            if (connectors.Count() > 0) Log(logMsg);
        }

        /// <summary>
        /// Takes the post from the source ID and the assembly from the target ID. When both are
        /// valid, the pair is swapped into assembly→post. Otherwise the connector is deleted.
        /// </summary>
        private static void DeleteConnectorsIfIdsCannotBeSwapped(IEnumerable<ConnectorItemType> connectors)
        {
            int deletedCount = 0;
            foreach (ConnectorItemType connector in connectors)
            {
                PostItemType post = new PostItemType(Common.ElementUtility.FindElementByInstanceId(connector.SourceItemId));
                AssemblyItemType assembly = new AssemblyItemType(Common.ElementUtility.FindElementByInstanceId(connector.TargetItemId));

                if (post.IsValid && assembly.IsValid)
                {
                    connector.SourceItemId = assembly.Element.ElementId.ToString();
                    connector.TargetItemId = post.Element.ElementId.ToString();
                    connector.AssemblyName = post.AssemblyName;
                }
                else
                {
                    connector.Element.DeleteFromModel();
                    ++deletedCount;
                }
            }

            if (deletedCount > 0) Log(string.Format("{0} connectors with incorrect source/target element item types were deleted.", deletedCount));
        }

        /// <summary>
        /// Does the same swap as DeleteConnectorsIfIdsCannotBeSwapped but never deletes. Connectors
        /// that cannot be swapped are only counted and logged.
        /// </summary>
        private static void ReportConnectorsIfIdsCannotBeSwapped(List<ConnectorItemType> connectors)
        {
            int unswappableCount = 0;
            foreach (ConnectorItemType connector in connectors)
            {
                PostItemType post = new PostItemType(Common.ElementUtility.FindElementByInstanceId(connector.SourceItemId));
                AssemblyItemType assembly = new AssemblyItemType(Common.ElementUtility.FindElementByInstanceId(connector.TargetItemId));

                if (post.IsValid && assembly.IsValid)
                {
                    // The IDs are rewritten as ElementId strings, in the form ConnectorValidator
                    // parses with long.TryParse.
                    connector.SourceItemId = assembly.Element.ElementId.ToString();
                    connector.TargetItemId = post.Element.ElementId.ToString();
                    connector.AssemblyName = post.AssemblyName;
                }
                else
                {
                    ++unswappableCount;
                }
            }

            if (unswappableCount > 0) Log(string.Format("{0} connectors with incorrect source/target element item types were found.", unswappableCount));
        }

        private static void UpdateMismatchedConnectorAssemblyNames(IEnumerable<ConnectorValidator.ConnectorWithBadAssemblyName> connectorsWithBadAssemblyNames)
        {
            // The post is treated as the source of truth for AssemblyName.
            foreach (var connWithBadData in connectorsWithBadAssemblyNames)
                connWithBadData.Connector.AssemblyName = connWithBadData.ConnectorPost.AssemblyName;
            if (connectorsWithBadAssemblyNames.Count() > 0)
                Log(string.Format("{0} connectors updated to use AssemblyName from their posts.", connectorsWithBadAssemblyNames.Count()));
        }

        /// <summary>
        /// Connectors with missing items or bad IDs are only logged here. Nothing is deleted.
        /// </summary>
        public static void Update(ConnectorValidator.Result result)
        {
            // Earliest versions of Signs had no indication that post block insertion had failed (eg. old cell library),
            // and connectors were left behind that had bad data. We don't want to delete these element because we want
            // the user to reinsert the post at that point if possible. They can easily delete the dangling connectors if
            // no reinsertion is desired.
            if (result.ConnectorsWithMissingItem.Count() > 0)
                Log(string.Format("{0} connectors with a missing item were found.", result.ConnectorsWithMissingItem.Count()));

            // Certain building conversions (like to elevation) produced connectors with one ID left at 0.
            // These are not salvageable.
            if (result.ConnectorsWithBadId.Count > 0)
                Log(string.Format("{0} connectors with a bad ID value were found.", result.ConnectorsWithBadId.Count()));

            // Program has insisted on making connectors that line up posts with assemblies, meaning the source
            // is the post and the target is the assembly. It should have been the other way around.
            // We keep these rather than delete them so that their selection switches can be kept intact, reflecting
            // the switch values set within Signs 8-/9-. The new signs program won't delete the connector during Reinsert,
            // instead reusing it in the same order, but with the correct source/target ID assigned instead.
            ReportConnectorsIfIdsCannotBeSwapped(result.ConnectorsWithIncorrectSourceAndTargetItemType);

            // As a failsafe for something strange happening in 9-, this updates connectors with a post that doesn't match
            // its AssemblyName value.
            UpdateMismatchedConnectorAssemblyNames(result.ConnectorsWithMismatchedAssemblyName);
        }
    }
}
