// Settings designer output for Properties/Settings.settings.
using System.Configuration;
namespace BraviLia.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());
        public static Settings Default { get { return defaultInstance; } }
        // Not designer output: Mono writes settings still at their default as empty values, and leaves a string not read since the load empty in memory, so each is read and marked set before saving.
        public override void Save()
        {
            foreach (SettingsProperty property in Properties) { object read = this[property.Name]; }
            foreach (SettingsPropertyValue value in PropertyValues) if (value.UsingDefaultValue) value.PropertyValue = value.PropertyValue;
            base.Save();
        }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userBrowse { get { return (string)this["userBrowse"]; } set { this["userBrowse"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userPanelBlockFolder { get { return (string)this["userPanelBlockFolder"]; } set { this["userPanelBlockFolder"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userPostBlockLib { get { return (string)this["userPostBlockLib"]; } set { this["userPostBlockLib"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userCustomGuide { get { return (string)this["userCustomGuide"]; } set { this["userCustomGuide"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string PWBrowse { get { return (string)this["PWBrowse"]; } set { this["PWBrowse"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string PWPanelBlockFolder { get { return (string)this["PWPanelBlockFolder"]; } set { this["PWPanelBlockFolder"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string PWPostBlockLib { get { return (string)this["PWPostBlockLib"]; } set { this["PWPostBlockLib"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string PWCustomGuide { get { return (string)this["PWCustomGuide"]; } set { this["PWCustomGuide"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalBrowse { get { return (string)this["LocalBrowse"]; } set { this["LocalBrowse"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalPanelBlockFolder { get { return (string)this["LocalPanelBlockFolder"]; } set { this["LocalPanelBlockFolder"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalPostBlockLib { get { return (string)this["LocalPostBlockLib"]; } set { this["LocalPostBlockLib"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalCustomGuide { get { return (string)this["LocalCustomGuide"]; } set { this["LocalCustomGuide"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userPayItemDatabaseLocation { get { return (string)this["userPayItemDatabaseLocation"]; } set { this["userPayItemDatabaseLocation"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userAECMergeDatabaseLocation { get { return (string)this["userAECMergeDatabaseLocation"]; } set { this["userAECMergeDatabaseLocation"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userMastArmDatabaseLocation { get { return (string)this["userMastArmDatabaseLocation"]; } set { this["userMastArmDatabaseLocation"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string ORDOrganization { get { return (string)this["ORDOrganization"]; } set { this["ORDOrganization"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userBrowseLabel { get { return (string)this["userBrowseLabel"]; } set { this["userBrowseLabel"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userCustomGuideLabel { get { return (string)this["userCustomGuideLabel"]; } set { this["userCustomGuideLabel"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userPostBlockLabel { get { return (string)this["userPostBlockLabel"]; } set { this["userPostBlockLabel"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userPanelBlockFolderLabel { get { return (string)this["userPanelBlockFolderLabel"]; } set { this["userPanelBlockFolderLabel"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userLabelPanelLayer { get { return (string)this["userLabelPanelLayer"]; } set { this["userLabelPanelLayer"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userLabelPostLayer { get { return (string)this["userLabelPostLayer"]; } set { this["userLabelPostLayer"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userLabelPostCountLayer { get { return (string)this["userLabelPostCountLayer"]; } set { this["userLabelPostCountLayer"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userLabelJigLayer { get { return (string)this["userLabelJigLayer"]; } set { this["userLabelJigLayer"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userConnectorLayer { get { return (string)this["userConnectorLayer"]; } set { this["userConnectorLayer"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userLabelTextStyle { get { return (string)this["userLabelTextStyle"]; } set { this["userLabelTextStyle"] = value; } }
        [UserScopedSetting, DefaultSettingValue("Relative")]
        public string userRotation { get { return (string)this["userRotation"]; } set { this["userRotation"] = value; } }
        [UserScopedSetting, DefaultSettingValue("Center")]
        public string userJustification { get { return (string)this["userJustification"]; } set { this["userJustification"] = value; } }
        [UserScopedSetting, DefaultSettingValue("Center")]
        public string userLabelPanelJustification { get { return (string)this["userLabelPanelJustification"]; } set { this["userLabelPanelJustification"] = value; } }
        [UserScopedSetting, DefaultSettingValue("Center")]
        public string userLabelPostJustification { get { return (string)this["userLabelPostJustification"]; } set { this["userLabelPostJustification"] = value; } }
        [UserScopedSetting, DefaultSettingValue("Name")]
        public string userSorting { get { return (string)this["userSorting"]; } set { this["userSorting"] = value; } }
        [UserScopedSetting, DefaultSettingValue("Top")]
        public string userTabAlignment { get { return (string)this["userTabAlignment"]; } set { this["userTabAlignment"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0.00")]
        public string userStationPrecision { get { return (string)this["userStationPrecision"]; } set { this["userStationPrecision"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userZoomView { get { return (string)this["userZoomView"]; } set { this["userZoomView"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userActiveAlignmentName { get { return (string)this["userActiveAlignmentName"]; } set { this["userActiveAlignmentName"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userAssemblyNamePrefix { get { return (string)this["userAssemblyNamePrefix"]; } set { this["userAssemblyNamePrefix"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userDecimalPlaces { get { return (string)this["userDecimalPlaces"]; } set { this["userDecimalPlaces"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userPlaceType { get { return (string)this["userPlaceType"]; } set { this["userPlaceType"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string userLabelDrag { get { return (string)this["userLabelDrag"]; } set { this["userLabelDrag"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowPayItemDb { get { return (bool)this["DontShowPayItemDb"]; } set { this["DontShowPayItemDb"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool updateCellPaths { get { return (bool)this["updateCellPaths"]; } set { this["updateCellPaths"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userAddLabelShapes { get { return (bool)this["userAddLabelShapes"]; } set { this["userAddLabelShapes"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userAlignmentMove { get { return (bool)this["userAlignmentMove"]; } set { this["userAlignmentMove"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userAlignmentRemove { get { return (bool)this["userAlignmentRemove"]; } set { this["userAlignmentRemove"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userAlignmentWarning { get { return (bool)this["userAlignmentWarning"]; } set { this["userAlignmentWarning"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userConnectOnPlace { get { return (bool)this["userConnectOnPlace"]; } set { this["userConnectOnPlace"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userConnectorLayerUsed { get { return (bool)this["userConnectorLayerUsed"]; } set { this["userConnectorLayerUsed"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userFeedBackChkBox { get { return (bool)this["userFeedBackChkBox"]; } set { this["userFeedBackChkBox"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userGroupPanels { get { return (bool)this["userGroupPanels"]; } set { this["userGroupPanels"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userHighlight { get { return (bool)this["userHighlight"]; } set { this["userHighlight"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPanelName { get { return (bool)this["userLabelPanelName"]; } set { this["userLabelPanelName"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPanelOnlyPayItem { get { return (bool)this["userLabelPanelOnlyPayItem"]; } set { this["userLabelPanelOnlyPayItem"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPanelOnlyStation { get { return (bool)this["userLabelPanelOnlyStation"]; } set { this["userLabelPanelOnlyStation"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPanelSize { get { return (bool)this["userLabelPanelSize"]; } set { this["userLabelPanelSize"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPanelState { get { return (bool)this["userLabelPanelState"]; } set { this["userLabelPanelState"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPostPayItem { get { return (bool)this["userLabelPostPayItem"]; } set { this["userLabelPostPayItem"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPostState { get { return (bool)this["userLabelPostState"]; } set { this["userLabelPostState"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelPostStation { get { return (bool)this["userLabelPostStation"]; } set { this["userLabelPostStation"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userLabelWarning { get { return (bool)this["userLabelWarning"]; } set { this["userLabelWarning"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userShowToolTips { get { return (bool)this["userShowToolTips"]; } set { this["userShowToolTips"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userTwist { get { return (bool)this["userTwist"]; } set { this["userTwist"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userUpdateAlignmentAngle { get { return (bool)this["userUpdateAlignmentAngle"]; } set { this["userUpdateAlignmentAngle"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool userZoomUsed { get { return (bool)this["userZoomUsed"]; } set { this["userZoomUsed"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")]
        public double userAngle { get { return (double)this["userAngle"]; } set { this["userAngle"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")]
        public double userLabelPanelSpacing { get { return (double)this["userLabelPanelSpacing"]; } set { this["userLabelPanelSpacing"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")]
        public double userLabelPostSpacing { get { return (double)this["userLabelPostSpacing"]; } set { this["userLabelPostSpacing"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")]
        public double userOffSet { get { return (double)this["userOffSet"]; } set { this["userOffSet"] = value; } }
        [UserScopedSetting, DefaultSettingValue("1")]
        public double userZoom { get { return (double)this["userZoom"]; } set { this["userZoom"] = value; } }
        [UserScopedSetting, DefaultSettingValue("24")]
        public double userAssemblyLayoutSpacingHorizontal { get { return (double)this["userAssemblyLayoutSpacingHorizontal"]; } set { this["userAssemblyLayoutSpacingHorizontal"] = value; } }
        [UserScopedSetting, DefaultSettingValue("24")]
        public double userAssemblyLayoutSpacingVertical { get { return (double)this["userAssemblyLayoutSpacingVertical"]; } set { this["userAssemblyLayoutSpacingVertical"] = value; } }
        [UserScopedSetting, DefaultSettingValue("24")]
        public double userAssemblyLayoutSpacingFrontBack { get { return (double)this["userAssemblyLayoutSpacingFrontBack"]; } set { this["userAssemblyLayoutSpacingFrontBack"] = value; } }
        [UserScopedSetting, DefaultSettingValue("600")]
        public double PayItemDialogWidth { get { return (double)this["PayItemDialogWidth"]; } set { this["PayItemDialogWidth"] = value; } }
        [UserScopedSetting, DefaultSettingValue("400")]
        public double PayItemDialogHeight { get { return (double)this["PayItemDialogHeight"]; } set { this["PayItemDialogHeight"] = value; } }
    }
}
