/*
 * Wraps the connector item-type data on a DGN element as string properties that read and write
 * through BaseItemType's GetPropertyValue and SetPropertyValue. A connector records an assembly
 * name and the element ids of the two items it joins. Attach creates the item and then fills those
 * three values, and DrawConnector later matches posts against the stored ids.
 */
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using ECSchemaIOHelpers;
using Bentley.ExpressionParserNET;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.XML;
using Bentley.ECObjects.Formatting;
using System.Reflection;

namespace BraviLia
{
    public class ConnectorItemType : BaseItemType
    {
        public string AssemblyName
        {
            get
            {
                return GetPropertyValue("AssemblyName");
            }
            set
            {
                SetPropertyValue("AssemblyName", value);
            }
        }

        public override string LibraryName { get; set; } = "SignITL";
        public override string TypeName { get; set; } = "SignConnectorIT";

        public ConnectorItemType(Bentley.DgnPlatformNET.Elements.Element element)
            : base(element)
        {

        }

        public ConnectorItemType(Bentley.Interop.MicroStationDGN.Element element)
            : base(element)
        {

        }


        /// <summary>
        /// Attach (create) a Connector object in the active model.
        /// </summary>
        public void Attach(string assemblyName, string sourceItemId, string targetItemId)
        {
            // The base Attach runs first so the item exists before the three values below are
            // written to it.
            Attach();
            AssemblyName = assemblyName;
            SourceItemId = sourceItemId;
            TargetItemId = targetItemId;
        }

        /// <summary>
        /// Holds an element id as text. FindConnectorsForPost compares it, like TargetItemId, with
        /// the post's ElementId.ToString() result, so the stored text must be in that same form.
        /// </summary>
        public string SourceItemId
        {
            get
            {
                return GetPropertyValue("SourceItemId");
            }
            set
            {
                SetPropertyValue("SourceItemId", value);
            }
        }

        public string TargetItemId
        {
            get
            {
                return GetPropertyValue("TargetItemId");
            }
            set
            {
                SetPropertyValue("TargetItemId", value);
            }
        }

        public override void SetPropertiesIsReadOnly(bool isReadOnly)
        {
        }

        public override void HideProperties()
        {
        }
    }
}
