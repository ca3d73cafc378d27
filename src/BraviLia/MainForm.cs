/*
 * Builds the tool panel inside MicroStation: a WinForms form docked on the left whose tab control
 * holds four pages, each showing a WPF control through an ElementHost. The constructor's order
 * matters: the designer code builds the tabs and hosts, the form is attached and docked, and only
 * then are the WPF controls created and placed. Setup exceptions are logged and swallowed, so the
 * panel may appear only partly built. Switching tabs restarts MicroStation's default command.
 */
using Bentley.MicroStation.WinForms;
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation.WPF;
using Common;
using APP.TalsaNex.Forms;
using BraviLia.Properties;

namespace BraviLia
{
    public class MainForm : Bentley.MstnPlatformNET.WinForms.Adapter
    {
        /// <summary>
        /// Public handles to the hosted WPF controls; each stays null if setup throws before it is
        /// created.
        /// </summary>
        public MainAssembly mainAssembly;
        public ToolboxLabel toolBoxLabel;
        public ToolboxOther toolBoxOther;
        public ToolboxSettings toolBoxSettings;
        Bentley.Windowing.WindowContent windowContent;
        public MainForm()
        {
            InitializeComponent();
            // Overwrites the designer's title, and DockPanel below uses this text as the docked
            // window's caption, so it must be set first.
            this.Text = string.Format("{0} - {1}", ProductName, ProductVersion);

            try
            {
                this.AttachAsTopLevelForm(SignsApp.App, true);
                this.NETDockable = true;
                var mgr = Bentley.Windowing.WindowManager.GetForMicroStation();

                windowContent = mgr.DockPanel( this, this.Name,this.Text, Bentley.Windowing.DockLocation.Left);

                this.AutoOpen = false;


                mainAssembly = new MainAssembly();
                toolBoxLabel = new ToolboxLabel();
                toolBoxOther= new ToolboxOther();
                toolBoxSettings = new ToolboxSettings(this);

                eHostAC.Child = mainAssembly;
                eHostAC.Visible = true;
                eHostLabels.Child = toolBoxLabel;
                eHostLabels.Visible = true;
                eHostTool.Child = toolBoxOther;
                eHostTool.Visible = true;

                eHostUser.Child = toolBoxSettings;
                eHostUser.Visible = true;


                // Substring test on the saved user setting: any value containing "Right" puts the
                // tabs on the right, and anything else puts them on top, replacing the designer's
                // default.
                if(Settings.Default.userTabAlignment.Contains("Right"))
                     tabMain.Alignment = TabAlignment.Right;
                else
                    tabMain.Alignment = TabAlignment.Top;
               
                // Subscribed last, so an exception anywhere above leaves tab switching without the
                // command reset.
                tabMain.SelectedIndexChanged += new System.EventHandler(this.TabMain_SelectedIndexChanged);


                LogUtility.Log("PELTELIN ORD SIGNS LOADED");

            }

            catch (Exception ex)
            {
                LogUtility.LogError("Mainform Init - Exception: " + ex.Message);
                LogUtility.LogEx(ex);
            }
        }

        private void TabMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void CloseCompletely()
        {
            // Closes the docked container first; the null check covers a constructor that failed
            // before docking.
            this.windowContent?.Close();
            this.Close();
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            tabMain = new TabControl();
            AssemblyCreation = new TabPage();
            eHostAC = new System.Windows.Forms.Integration.ElementHost();
            Labels = new TabPage();
            eHostLabels = new System.Windows.Forms.Integration.ElementHost();
            ToolsSettings = new TabPage();
            eHostTool = new System.Windows.Forms.Integration.ElementHost();
            UserSettings = new TabPage();
            eHostUser = new System.Windows.Forms.Integration.ElementHost();
            tabMain.SuspendLayout();
            AssemblyCreation.SuspendLayout();
            Labels.SuspendLayout();
            ToolsSettings.SuspendLayout();
            UserSettings.SuspendLayout();
            SuspendLayout();
            // 
            // tabMain
            // 
            tabMain.Alignment = TabAlignment.Right;
            tabMain.Controls.Add(AssemblyCreation);
            tabMain.Controls.Add(Labels);
            tabMain.Controls.Add(ToolsSettings);
            tabMain.Controls.Add(UserSettings);
            tabMain.Dock = DockStyle.Fill;
            tabMain.Location = new System.Drawing.Point(0, 0);
            tabMain.Multiline = true;
            tabMain.Name = "tabMain";
            tabMain.SelectedIndex = 0;
            tabMain.Size = new System.Drawing.Size(399, 601);
            tabMain.TabIndex = 0;
            // 
            // AssemblyCreation
            // 
            AssemblyCreation.Controls.Add(eHostAC);
            AssemblyCreation.Location = new System.Drawing.Point(4, 4);
            AssemblyCreation.Name = "AssemblyCreation";
            AssemblyCreation.Padding = new Padding(3);
            AssemblyCreation.Size = new System.Drawing.Size(372, 593);
            AssemblyCreation.TabIndex = 0;
            AssemblyCreation.Text = "AssemblyCreation";
            AssemblyCreation.UseVisualStyleBackColor = true;
            // 
            // eHostAC
            // 
            eHostAC.Dock = DockStyle.Fill;
            eHostAC.Location = new System.Drawing.Point(3, 3);
            eHostAC.Name = "eHostAC";
            eHostAC.Size = new System.Drawing.Size(366, 587);
            eHostAC.TabIndex = 0;
            eHostAC.Text = "elementHost1";
            eHostAC.Child = null;
            // 
            // Labels
            // 
            Labels.Controls.Add(eHostLabels);
            Labels.Location = new System.Drawing.Point(4, 4);
            Labels.Name = "Labels";
            Labels.Padding = new Padding(3);
            Labels.Size = new System.Drawing.Size(372, 593);
            Labels.TabIndex = 1;
            Labels.Text = "Labels";
            Labels.UseVisualStyleBackColor = true;
            // 
            // eHostLabels
            // 
            eHostLabels.Dock = DockStyle.Fill;
            eHostLabels.Location = new System.Drawing.Point(3, 3);
            eHostLabels.Name = "eHostLabels";
            eHostLabels.Size = new System.Drawing.Size(366, 587);
            eHostLabels.TabIndex = 0;
            eHostLabels.Child = null;
            // 
            // ToolsSettings
            // 
            ToolsSettings.Controls.Add(eHostTool);
            ToolsSettings.Location = new System.Drawing.Point(4, 4);
            ToolsSettings.Name = "ToolsSettings";
            ToolsSettings.Size = new System.Drawing.Size(372, 593);
            ToolsSettings.TabIndex = 2;
            ToolsSettings.Text = "Tools and Settings";
            ToolsSettings.UseVisualStyleBackColor = true;
            // 
            // eHostTool
            // 
            eHostTool.Dock = DockStyle.Fill;
            eHostTool.Location = new System.Drawing.Point(0, 0);
            eHostTool.Name = "eHostTool";
            eHostTool.Size = new System.Drawing.Size(372, 593);
            eHostTool.TabIndex = 0;
            eHostTool.Child = null;
            // 
            // UserSettings
            // 
            UserSettings.Controls.Add(eHostUser);
            UserSettings.Location = new System.Drawing.Point(4, 4);
            UserSettings.Name = "UserSettings";
            UserSettings.Size = new System.Drawing.Size(372, 593);
            UserSettings.TabIndex = 3;
            UserSettings.Text = "User Settings";
            UserSettings.UseVisualStyleBackColor = true;
            // 
            // eHostUser
            // 
            eHostUser.Dock = DockStyle.Fill;
            eHostUser.Location = new System.Drawing.Point(0, 0);
            eHostUser.Name = "eHostUser";
            eHostUser.Size = new System.Drawing.Size(372, 593);
            eHostUser.TabIndex = 0;
            eHostUser.Child = null;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(399, 601);
            Controls.Add(tabMain);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            Name = "MainForm";
            Text = "PELTELIN Signs";
            tabMain.ResumeLayout(false);
            AssemblyCreation.ResumeLayout(false);
            Labels.ResumeLayout(false);
            ToolsSettings.ResumeLayout(false);
            UserSettings.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        public TabControl tabMain;
        private IContainer components;
        private TabPage AssemblyCreation;
        private System.Windows.Forms.Integration.ElementHost eHostAC;
        private TabPage Labels;
        private System.Windows.Forms.Integration.ElementHost eHostLabels;
        private TabPage ToolsSettings;
        private System.Windows.Forms.Integration.ElementHost eHostTool;
        private TabPage UserSettings;
        private System.Windows.Forms.Integration.ElementHost eHostUser;
    }
}
