/*
 * Hosts the label toolbox panel inside MicroStation. It fills the level and text-style combo boxes
 * from the active design, preselects the user's saved label settings, and applies a light or dark
 * theme. Button handlers check that the form is filled in, then set the active text style and
 * start a MicroStation placement or locate command for post, panel or post-count labels. The
 * constructor must run SetLayers and SetTextStyles before any handler fires, since the combo boxes
 * start out empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation.WPF;
using Common.Forms;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows;
using BraviLia;
using Label = System.Windows.Controls.Label;
using Common;


namespace APP.TalsaNex.Forms
{
    /// <summary>
    /// Interaction logic for ToolboxLabel.xaml
    /// </summary>
    public partial class ToolboxLabel : System.Windows.Controls.UserControl
    {

        //-----------------------------------------------------------------------------------------------------------------
        #region ToolboxLabel
        

        public ToolboxLabel()
        {
            // SetLayers, SetTextStyles and setFormTheme each catch and log their own exceptions,
            // so a failure in them does not skip the later steps. This catch only covers
            // InitializeComponent and the direct control setup here.
            try
            {
                InitializeComponent();

                SetLayers();

                // Panel
                cbPanelJustification.Items.Clear();
                // The items are plain strings, so a saved justification selects an item only when
                // it matches one of these three exactly. Otherwise nothing is selected.
                cbPanelJustification.Items.Add("Left");
                cbPanelJustification.Items.Add("Center");
                cbPanelJustification.Items.Add("Right");
                cbPanelJustification.SelectedValue = BraviLia.Properties.Settings.Default.userLabelPanelJustification;

                // Post
                cbPostJustification.Items.Clear();
                cbPostJustification.Items.Add("Left");
                cbPostJustification.Items.Add("Center");
                cbPostJustification.Items.Add("Right");
                cbPostJustification.SelectedValue = BraviLia.Properties.Settings.Default.userLabelPostJustification;

                SetTextStyles();

                // Common Controls
                labelPanelLayer.Content = "Level:";
                labelPostLayer.Content = "Level:";
                labelPostCountLayer.Content = "Level:";
                expanderSaveRecall.Visibility = System.Windows.Visibility.Hidden;
                mstnLabelTextStyle.Visibility = System.Windows.Visibility.Visible;
                cbPanelTextStyle.Visibility = System.Windows.Visibility.Visible;
                acadLabelTextStyle.Visibility = System.Windows.Visibility.Hidden;
                acadTextBoxTextStyle.Visibility = System.Windows.Visibility.Hidden;
                acadLabelGroupLabels.Visibility = System.Windows.Visibility.Hidden;
                acadCheckBoxUserGroupPanels.Visibility = System.Windows.Visibility.Hidden;
                acadLabelArrowDirection.Visibility = System.Windows.Visibility.Hidden;
                cbApp.Visibility = System.Windows.Visibility.Hidden;
                labelPostJustification.Visibility = System.Windows.Visibility.Visible;
                labelPanelJustification.Visibility = System.Windows.Visibility.Visible;
                cbPanelJustification.Visibility = System.Windows.Visibility.Visible;
                cbPostJustification.Visibility = System.Windows.Visibility.Visible;
                setFormTheme();
            }
            catch (System.Exception ex)
            {
                LogUtility.Log("ToolboxLabel - ToolboxLabel: " + ex.Message);
            }
        }

        public void setFormTheme()
        {
            try
            {
                //If MicroStation is in Light Mode
                String themeFileName = (int)SignsApp.microstation.GetCExpressionValue("userPrefsP->flags.useDarkTheme") == 0 ?
                    "pack://application:,,,/BraviLia;component/Forms/ThemeLightMS.xaml" :
                    "pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml";

                // Load the dynamic resource file.
                ResourceDictionary themeDictionary = new ResourceDictionary();
                themeDictionary.Source = new Uri(themeFileName, UriKind.Absolute);
                // Clearing first means calling this again replaces the theme instead of stacking
                // another dictionary on top.
                this.Resources.MergedDictionaries.Clear();
                this.Resources.MergedDictionaries.Add(themeDictionary);
            }
            catch (System.Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // This adds the dark dictionary without clearing what setFormTheme loaded. In WPF
                // a later merged dictionary wins key lookups, so Windows dark mode overrides a
                // light MicroStation theme.
                if (ThemeUtility.IsWindowsInDarkMode())
                {
                    string themeFileName = @"pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml";
                    this.Resources.MergedDictionaries.Add(
                        new ResourceDictionary()
                        {
                            Source = new Uri(themeFileName, UriKind.Absolute)
                        });
                }

            }
            catch (System.Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }



        public void SetTextStyles()
        {
            try
            {
                // store setting so we do not read it more than once
                String labelTextStyle = BraviLia.Properties.Settings.Default.userLabelTextStyle;

                cbPanelTextStyle.Items.Clear();

                List<String> textStyles = new List<String>();
                // Names are collected from the active design file at the time this runs. Styles
                // added to the design later do not appear until this method is called again.
                foreach (Bentley.Interop.MicroStationDGN.TextStyle textStyle in SignsApp.microstation.ActiveDesignFile.TextStyles)
                {
                    textStyles.Add(textStyle.Name);
                }

                textStyles = textStyles.OrderBy(x => x, new NaturalStringComparer()).ToList();
                foreach (string textStyle in textStyles)
                {
                    cbPanelTextStyle.Items.Add(textStyle);
                }


                // A saved style that no longer exists in the design leaves the combo box with no
                // selection. btnPanel_Click then refuses to place a panel label.
                if (cbPanelTextStyle.Items.Contains(labelTextStyle))
                {
                    cbPanelTextStyle.Text = labelTextStyle;
                }
            }
            catch (System.Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }
        #endregion ToolboxLabel
        //-----------------------------------------------------------------------------------------------------------------
        #region Post Count
        private void btnPostCount_Click(object sender, RoutedEventArgs e)
        {
            // The style reported and activated comes from the saved setting, not from the combo
            // box.
            SignsApp.microstation.MessageCenter.AddMessage("POST TEXT STYLE = " + BraviLia.Properties.Settings.Default.userLabelTextStyle, "", Bentley.Interop.MicroStationDGN.MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);

            // Any double quotes are stripped so the name cannot end the quoted keyin argument
            // early. A null setting becomes an empty name, giving `textstyle active ""`.
            SignsApp.microstation.CadInputQueue.SendKeyin("textstyle active \"" + (BraviLia.Properties.Settings.Default.userLabelTextStyle ?? string.Empty).Replace("\"", string.Empty) + "\"");
            // The locate command takes over input from here; this handler returns at once without
            // waiting for the placement.
            SignsApp.microstation.CommandState.StartLocate(new BraviLia.DrawPostCountLabelLocate());
        }
        #endregion Post Count
        //-----------------------------------------------------------------------------------------------------------------
        #region Post
        private void btnPost_Click(object sender, RoutedEventArgs e)
        { 
            try
            {
                // Only an explicit false counts as unchecked. A null (indeterminate) checkbox lets
                // placement continue. For example, false/false/false blocks placement, while
                // false/false/null proceeds.
                if (
                    (chkPostPayItem.IsChecked == false) &&
                    (chkPostStation.IsChecked == false) &&
                    (chkPostState.IsChecked == false)
                    )
                {
                    tbStep.Text = "Add at least one field.";
                    ToolboxCommon.HighlightStep(tbStep, "Foreground.Color", false);
                    ToolboxCommon.HighlightStep(lblPostPayItem, "Foreground.Color", false);
                    ToolboxCommon.HighlightStep(lblPostStation, "Foreground.Color", false);
                    ToolboxCommon.HighlightStep(lblPostState, "Foreground.Color", false);


                    return;
                }

                // The text style is not activated here, unlike the panel and post-count handlers,
                // so whatever style is already active is used.
                BraviLia.PlaceLabelPost.InstallNewInstance();
            }
            catch (System.Exception ex)
            {
                LogUtility.Log("ToolboxLabel - btnPost_Click: " + ex.Message);
            }
        }
        #endregion Post
        //-----------------------------------------------------------------------------------------------------------------
        #region Panel
        private void btnPanel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (
                    (chkPanelName.IsChecked == false) &&
                    (chkPanelSize.IsChecked == false) &&
                    (chkPanelState.IsChecked == false)
                    )
                {
                    tbStep.Text = "Add at least one field.";
                    ToolboxCommon.HighlightStep(tbStep, "Foreground.Color", false);
                    ToolboxCommon.HighlightStep(lblPanelName, "Foreground.Color", false);
                    ToolboxCommon.HighlightStep(lblPanelSize, "Foreground.Color", false);
                    ToolboxCommon.HighlightStep(lblPanelState, "Foreground.Color", false);


                    return;
                }

                // SelectedIndex is -1 when SetTextStyles found no matching saved style or the
                // design has no text styles.
                if (cbPanelTextStyle.SelectedIndex == -1)
                {
                    tbStep.Text = "Select a text style.";
                    ToolboxCommon.HighlightStep(tbStep, "Foreground.Color", false);
                    ToolboxCommon.HighlightStep(cbPanelTextStyle, "Foreground.Color", false);
                    return;
                }

                SignsApp.microstation.MessageCenter.AddMessage("ASSEMBLY  TEXT STYLE = " + BraviLia.Properties.Settings.Default.userLabelTextStyle, "", Bentley.Interop.MicroStationDGN.MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
                // This activates the saved setting rather than the combo box text. The two differ
                // if the user picks another style without it being written back to settings.
                BraviLia.SignsApp.microstation.CadInputQueue.SendKeyin("textstyle active \"" + (BraviLia.Properties.Settings.Default.userLabelTextStyle ?? string.Empty).Replace("\"", string.Empty) + "\"");
                BraviLia.PlaceLabelPanel.InstallNewInstance();
            }
            catch (System.Exception ex)
            {
                LogUtility.Log("ToolboxLabel - btnPanel_Click: " + ex.Message);
            }
        }
        #endregion Panel
        //-----------------------------------------------------------------------------------------------------------------
        #region Common Settings
        private void btnSettingLoad_Click(object sender, RoutedEventArgs e)
        {

        }
        private void btnSettingSave_Click(object sender, RoutedEventArgs e)
        {

        }

        public void SetLayers()
        {

            // store setting so we do not read it more than once
            try
            {
                // The three saved level names are read up front so the lookups below compare
                // against stable values while the lists are rebuilt.
                String panelLabelLayer = BraviLia.Properties.Settings.Default.userLabelPanelLayer;
                String postLabelLayer = BraviLia.Properties.Settings.Default.userLabelPostLayer;
                String postCountLabelLayer = BraviLia.Properties.Settings.Default.userLabelPostCountLayer;

                cbPanelLayer.Items.Clear();
                cbPostLayer.Items.Clear();
                cbPostCountLayer.Items.Clear();

                List<string> layerList = new List<string>();

                // BuildLayerList fills the list passed by reference. The same sorted names then go
                // into all three combo boxes, so they always offer identical choices.
                Common.LevelUtility.BuildLayerList(ref layerList);
                layerList = layerList.OrderBy(x => x, new NaturalStringComparer()).ToList();
                foreach (string layerName in layerList)
                {
                    cbPanelLayer.Items.Add(layerName);
                    cbPostLayer.Items.Add(layerName);
                    cbPostCountLayer.Items.Add(layerName);
                }


                // If the saved name is not among the design's levels, the box falls back to the
                // text "0" instead of staying blank. The same rule applies to the post and
                // post-count boxes below.
                if (cbPanelLayer.Items.Contains(panelLabelLayer))
                {
                    cbPanelLayer.Text = panelLabelLayer;
                }
                else
                {
                    cbPanelLayer.Text = "0";
                }



                if (cbPostLayer.Items.Contains(postLabelLayer))
                {
                    cbPostLayer.Text = postLabelLayer;
                }
                else
                {
                    cbPostLayer.Text = "0";
                }

                if (cbPostCountLayer.Items.Contains(postCountLabelLayer))
                {
                    cbPostCountLayer.Text = postCountLabelLayer;
                }
                else
                {
                    cbPostCountLayer.Text = "0";
                }
            }
            catch (System.Exception ex)
            {
                LogUtility.Log("ToolboxLabel - SetLayers: " + ex.Message);
            }
        }
        private void TbPanelTextBoxSpacing_GotFocus(object sender, RoutedEventArgs e)
        {
            // Each time the box gets focus, its current value is erased, including one the user
            // typed earlier. A value cannot be edited in place.
            this.tbPanelTextBoxSpacing.Text = string.Empty;
        }
        private void TbPostTextBoxSpacing_GotFocus(object sender, RoutedEventArgs e)
        {
            this.tbPostTextBoxSpacing.Text = string.Empty;
        }
        #endregion Common Settings
    }
}
