/*
 * Sorts connector items into fault lists so that ConnectorUpdater can log or repair them.
 * ValidateAndGetResult builds a short-lived validator for each connector. The validator parses the
 * two item ids, looks up both elements, checks their item types and compares assembly names,
 * stopping at the first failed check. Each connector lands in at most one list, and a connector
 * that passes every check appears in none. The steps must run in this order, because later checks
 * read the ids and elements that earlier ones store.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using System.Collections.Generic;

namespace BraviLia.VersionTools.Validators
{
    public class ConnectorValidator
    {
        /// <summary>
        /// Per-connector state: TryItemIdParse and TryFindElementsById write these fields, and the
        /// checks that follow read them.
        /// </summary>
        private ConnectorItemType connector;
        private long sourceItemId;
        private long targetItemId;
        private Element sourceElement;
        private Element targetElement;

        public class ConnectorWithBadAssemblyName
        {
            public ConnectorItemType Connector;
            public PostItemType ConnectorPost;
            public AssemblyItemType ConnectorAssembly;
        }

        public class Result
        {
            public List<ConnectorValidator.ConnectorWithBadAssemblyName> ConnectorsWithMismatchedAssemblyName = new List<ConnectorValidator.ConnectorWithBadAssemblyName>();
            public List<ConnectorItemType> ConnectorsWithBadId = new List<ConnectorItemType>();
            public List<ConnectorItemType> ConnectorsWithMissingItem = new List<ConnectorItemType>();
            public List<ConnectorItemType> ConnectorsWithIncorrectSourceAndTargetItemType = new List<ConnectorItemType>();
        }

        private ConnectorValidator(ConnectorItemType connector)
        {
            this.connector = connector;
        }

        private bool TryItemIdParse()
        {
            // A null id on either side fails at once. If either text is not a whole number that
            // fits in a long, both ids are reset to 0 and the check fails.
            if (this.connector.SourceItemId == null || this.connector.TargetItemId == null)
                return false;
            if (!long.TryParse(this.connector.SourceItemId, out this.sourceItemId) || !long.TryParse(this.connector.TargetItemId, out this.targetItemId))
            {
                this.sourceItemId = this.targetItemId = 0L;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any exception from the lookup is logged with both ids, and the connector is counted as a
        /// missing item instead of stopping the whole scan.
        /// </summary>
        private bool TryFindElementsById()
        {
            try
            {
                this.sourceElement = Common.ElementUtility.FindElementById(this.sourceItemId);
                this.targetElement = Common.ElementUtility.FindElementById(this.targetItemId);
                return this.sourceElement != null && this.targetElement != null;
            }
            catch (System.Exception ex)
            {
                Common.LogUtility.LogError("sourceItemId = " + this.sourceItemId + " targetItemId = " + this.targetItemId);
                Common.LogUtility.LogEx(ex);
            }
            return false;
        }

        /// <summary>
        /// Correct orientation has the assembly as source and the post as target; a connector built
        /// the other way round fails here.
        /// </summary>
        private bool IsTargetAndSourceCorrectItemTypes() => new PostItemType(this.targetElement).IsValid && new AssemblyItemType(this.sourceElement).IsValid;
        /// <summary>
        /// The names are compared with ==, so they must match exactly, including case; the post is
        /// read from the target element.
        /// </summary>
        private bool IsConnectorAssemblyNameEqualToPostAssemblyName() => this.connector.AssemblyName == new PostItemType(this.targetElement).AssemblyName;

        public static ConnectorValidator.Result ValidateAndGetResult(List<ConnectorItemType> connectors)
        {
            ConnectorValidator.Result result = new ConnectorValidator.Result();
            foreach (ConnectorItemType connector in connectors)
            {
                ConnectorValidator validator = new ConnectorValidator(connector);
                if (!validator.TryItemIdParse())
                    result.ConnectorsWithBadId.Add(connector);
                else if (!validator.TryFindElementsById())
                    result.ConnectorsWithMissingItem.Add(connector);
                else if (!validator.IsTargetAndSourceCorrectItemTypes())
                    result.ConnectorsWithIncorrectSourceAndTargetItemType.Add(connector);
                else if (!validator.IsConnectorAssemblyNameEqualToPostAssemblyName())
                {
                    // This condition shouldn't exist often (this might not trigger for months), so going through all the work to free memory just isn't worth it.
                    result.ConnectorsWithMismatchedAssemblyName.Add(new ConnectorValidator.ConnectorWithBadAssemblyName
                    {
                        Connector = connector,
                        ConnectorAssembly = new AssemblyItemType(validator.sourceElement),
                        ConnectorPost = new PostItemType(validator.targetElement)
                    });
                }
            }

            return result;
        }
    }
}
