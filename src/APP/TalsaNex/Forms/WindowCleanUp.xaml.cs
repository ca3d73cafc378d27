/*
 * Scans the active drawing through a CleanUp helper for up to five kinds of sign problems, lists
 * each one as a row, and lets the user focus or remove the element behind a row. The constructor
 * creates one CleanUp, wraps it and the window in an IssueRowModel that becomes the DataContext,
 * then runs the first scan. GetIssues empties the model's Issues collection and refills it for
 * each ticked checkbox. Row buttons bind to ActionCommand, whose OnAction dispatches on the row's
 * actionType string and then calls back into GetIssues so the list reflects the change. Closing
 * only hides the window, so the instance and its CleanUp stay alive for reuse.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using BraviLia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace APP.TalsaNex.Forms
{
    /// <summary>
    /// Interaction logic for WindowCleanUp.xaml
    /// </summary>
    public partial class WindowCleanUp : Window
    {
        /// <summary>
        /// Static, so each constructor call replaces it and every reader of WindowCleanUp.cleanUp
        /// sees the helper of the most recently built window.
        /// </summary>
        internal static CleanUp cleanUp;
        private IssueRowModel issueRowModel;
        internal WindowCleanUp()
        {
            InitializeComponent();
            WindowUtility.SetWindowProperties(this, "", ResizeMode.NoResize);
            cleanUp = new CleanUp();
            // Must be assigned before GetIssues runs below, because GetIssues returns without
            // scanning while issueRowModel is null.
            issueRowModel = new IssueRowModel(cleanUp, this);
            this.DataContext = issueRowModel;
            // A zero width collapses this grid column, so it takes no space in the layout.
            columnLabelStyle.Width = new GridLength(0);
            GetIssues();
        }

        /// <summary>
        /// Merges the dark theme dictionary only when Windows reports dark mode; any failure is
        /// logged rather than thrown, so the window still opens in its default look.
        /// </summary>
        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Common.ThemeUtility.IsWindowsInDarkMode())
                {
                    var dark = new ResourceDictionary();
                    dark.Source = new System.Uri("pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml", System.UriKind.Absolute);
                    this.Resources.MergedDictionaries.Add(dark);
                    Common.ThemeUtility.SetDarkTheme(this);
                }
            }
            catch (System.Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Cancelling the close and hiding instead keeps this window object reusable, since WPF
        /// cannot show a window again once it has really closed.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Visibility = Visibility.Hidden;
            e.Cancel = true;
        }

        internal void GetIssuesClick(object sender, RoutedEventArgs e)
        {
            GetIssues();
        }

        /// <summary>
        /// Each ticked category adds one row per ElementId returned by CleanUp. The actionType
        /// string set here is the key later read by FocusIssue and OnAction, so the two must stay
        /// in step. Only duplicate-assembly rows get a visible second (Rename) button.
        /// </summary>
        internal void GetIssues()
        {
            try
            {
                if (issueRowModel == null)
                {
                    return;
                }
                // Clearing first keeps a rescan from stacking new rows on top of the old ones.
                issueRowModel.Issues.Clear();

                if (cbSameSignLabel.IsChecked == true)
                {
                    ICollection<ElementId> ssList = cleanUp.GetSameSignLabels();
                    foreach (ElementId id in ssList)
                    {
                        IssueRow newRow = new IssueRow();
                        newRow.actionType = "Label";
                        newRow.btn = "Remove";
                        newRow.btn2 = "---";
                        newRow.btn2Visibility = "Hidden";
                        // The cast to long turns the ElementId into its numeric value for the
                        // message text.
                        newRow.issue = "The sign Id=\"" + ((long)id).ToString() + "\" has multiple labels.";
                        newRow.action = "Remove Label?";
                        newRow.objId = id;
                        issueRowModel.Add(newRow);
                    }
                }

                if (cbOrphanLabel.IsChecked == true)
                {
                    ICollection<ElementId> oList = cleanUp.GetOrphanedLabels();
                    foreach (ElementId id in oList)
                    {
                        IssueRow newRow = new IssueRow();
                        newRow.actionType = "Orphan";
                        newRow.btn = "Remove";
                        newRow.btn2 = "---";
                        newRow.btn2Visibility = "Hidden";
                        newRow.issue = "The label ElementId=\"" + ((long)id).ToString() + "\" has no sign or post.";
                        newRow.action = "Remove Label?";
                        newRow.objId = id;
                        issueRowModel.Add(newRow);
                    }
                }

                if (cbMissingAlignment.IsChecked == true)
                {
                    List<ElementId> maList = cleanUp.GetAssembliesWithMissingAlignment();
                    // Posts the number of assemblies found to the MicroStation message center as
                    // an info message, even when it is zero.
                    BraviLia.SignsApp.microstation.MessageCenter.AddMessage("maList Count: " + maList.Count, "", Bentley.Interop.MicroStationDGN.MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
                    foreach (ElementId id in maList)
                    {
                        IssueRow newRow = new IssueRow();
                        newRow.actionType = "Alignment";
                        newRow.btn = "Remove";
                        newRow.btn2 = "---";
                        newRow.btn2Visibility = "Hidden";
                        newRow.issue = "The assembly or post \"" + ((long)id).ToString() + "\" has no alignment.";
                        newRow.action = "Remove?";
                        newRow.objId = id;
                        issueRowModel.Add(newRow);
                    }
                }

                if (cbDupeAssembly.IsChecked == true)
                {
                    ICollection<ElementId> daList = cleanUp.GetDuplicateAssemblies();
                    foreach (ElementId id in daList)
                    {
                        IssueRow newRow = new IssueRow();
                        newRow.actionType = "Assembly";
                        newRow.btn = "Remove";
                        newRow.btn2 = "Rename";
                        // The value is a string, which the binding turns into the matching
                        // Visibility value.
                        newRow.btn2Visibility = "Visible";
                        newRow.issue = "The assembly ElementId=\"" + ((long)id).ToString() + "\" has multiple copies.";
                        newRow.action = "Remove Assembly?";
                        newRow.action2 = "Rename Assembly?";
                        newRow.objId = id;
                        issueRowModel.Add(newRow);
                    }
                }

                if (cbDupePost.IsChecked == true)
                {
                    ICollection<ElementId> dpList = cleanUp.GetDuplicatePosts();
                    foreach (ElementId id in dpList)
                    {
                        IssueRow newRow = new IssueRow();
                        newRow.actionType = "Post";
                        newRow.btn = "Remove";
                        newRow.btn2 = "---";
                        newRow.btn2Visibility = "Hidden";
                        newRow.issue = "The post ElementId=\"" + ((long)id).ToString() + "\" has multiple copies.";
                        newRow.action = "Remove Post?";
                        newRow.objId = id;
                        issueRowModel.Add(newRow);
                    }
                }

                // Reassigned after every scan, though it is the same collection each time.
                dgIssues.ItemsSource = issueRowModel.Issues;
            }
            catch (System.Exception ex)
            {
                // Only the message is logged; rows added before the failure stay in the list.
                Common.LogUtility.Log("CleanUpForm - GetIssues: " + ex.Message);
            }
        }

        /// <summary>
        /// The sender is the ListViewItem under the mouse, and its Content is the bound IssueRow.
        /// "Label" rows focus all labels of the sign, "Orphan" rows the single label, and the other
        /// known types the element itself; an unknown actionType does nothing.
        /// </summary>
        public void FocusIssue(object sender, MouseEventArgs e)
        {
            try
            {
                IssueRow ir = (IssueRow)((ListViewItem)sender).Content;
                if (ir.actionType == "Label")
                {
                    cleanUp.FocusSignLabels(ir.objId);
                }
                else if (ir.actionType == "Orphan")
                {
                    cleanUp.FocusLabel(ir.objId);
                }
                else if (ir.actionType == "Assembly")
                {
                    cleanUp.FocusElement(ir.objId);
                }
                else if (ir.actionType == "Alignment")
                {
                    cleanUp.FocusElement(ir.objId);
                }
                else if (ir.actionType == "Post")
                {
                    cleanUp.FocusElement(ir.objId);
                }
                else if (ir.actionType == "Xref")
                {
                    cleanUp.FocusElement(ir.objId);
                }
            }
            catch (System.Exception ex)
            {
                Common.LogUtility.Log("CleanUpForm - FocusIssue: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes highlights from the drawing without changing the issue list.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            BraviLia.TalsaNex.RemoveAllHighlightsFromDrawing();
        }

        /// <summary>
        /// DragMove is called only while the left button is down, since WPF throws if it is called
        /// otherwise.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// The list is emptied before hiding, so it stays empty when shown again until a scan runs.
        /// </summary>
        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            issueRowModel.Issues.Clear();
            this.Hide();
        }

        /// <summary>
        /// One bound row of the issue list; the strings are display text, objId identifies the
        /// element that CleanUp acts on, and param is read only by the "Xref" action.
        /// </summary>
        internal class IssueRow
        {
            public string issue { get; set; }
            public string action { get; set; }
            public string action2 { get; set; }
            public string btn { get; set; }
            public string btn2 { get; set; }
            public string actionType { get; set; }
            public string param { get; set; }
            public ElementId objId { get; set; }
            public string btn2Visibility { get; set; }
            public IssueRow()
            {
            }
        }

        /// <summary>
        /// Serves as the window's DataContext; the ObservableCollection notifies the list as rows
        /// are added or cleared, so no manual refresh is needed.
        /// </summary>
        internal class IssueRowModel
        {
            ObservableCollection<IssueRow> _issues;
            internal CleanUp _cleanUp;
            internal WindowCleanUp _cleanUpForm;
            public ObservableCollection<IssueRow> Issues
            {
                get { return _issues; }
            }
            internal IssueRowModel(CleanUp cleanUp, WindowCleanUp cleanUpForm)
            {
                _cleanUp = cleanUp;
                _cleanUpForm = cleanUpForm;
                _issues = new ObservableCollection<IssueRow> { };
            }

            internal void Add(IssueRow issueRow)
            {
                _issues.Add(issueRow);
            }

            private IssueCommand _actionCommand;
            public IssueCommand ActionCommand
            {
                get
                {
                    // Built on first access and cached, so every row button binds to the same
                    // command instance.
                    return _actionCommand
                    ?? (_actionCommand = new IssueCommand(
                                       (parameter) =>
                                       {
                                           this.OnAction(parameter);
                                       },
                                       (parameter) =>
                                       {
                                           return this.CanAction();
                                       }));
                }
            }

            /// <summary>
            /// The parameter is the row's IssueRow. "Label" removes the sign's labels, "Orphan" the
            /// single label, and the other removal types the element by id; "Xref" views the
            /// assembly named in param. A rescan always follows, even for an unknown type, so
            /// handled rows drop out of the list; if the cast fails, the exception is logged and no
            /// rescan happens.
            /// </summary>
            public void OnAction(object parameter)
            {
                try
                {
                    IssueRow ir = (IssueRow)parameter;
                    if (ir.actionType == "Label")
                    {
                        _cleanUp.RemoveSignLabels(ir.objId);
                    }
                    else if (ir.actionType == "Orphan")
                    {
                        _cleanUp.RemoveLabel(ir.objId);
                    }
                    else if (ir.actionType == "Alignment")
                    {
                        _cleanUp.RemoveElementId(ir.objId);
                    }
                    else if (ir.actionType == "Assembly")
                    {
                        _cleanUp.RemoveElementId(ir.objId);
                    }
                    else if (ir.actionType == "Post")
                    {
                        _cleanUp.RemoveElementId(ir.objId);
                    }
                    else if (ir.actionType == "Xref")
                    {
                        _cleanUp.ViewAssembly(ir.param);
                    }
                    _cleanUpForm.GetIssues();
                }
                catch (System.Exception ex)
                {
                    Common.LogUtility.Log("CleanUpForm - OnAction: " + ex.Message);
                }
            }

            /// <summary>
            /// Always true, so the row buttons are never disabled unless a subclass overrides this.
            /// </summary>
            public virtual bool CanAction()
            {
                return true;
            }
        }

        /// <summary>
        /// Minimal ICommand that forwards CanExecute and Execute to the two delegates it is given;
        /// neither delegate is null-checked, so both must be supplied.
        /// </summary>
        public class IssueCommand : System.Windows.Input.ICommand
        {
            private readonly System.Predicate<object> _canExecute;
            private readonly System.Action<object> _execute;

            public IssueCommand(System.Action<object> execute, System.Predicate<object> canExecute)
            {
                _canExecute = canExecute;
                _execute = execute;
            }

            public bool CanExecute(object parameter)
            {
                return _canExecute(parameter);
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                _execute(parameter);
            }

            /// <summary>
            /// Tells WPF to query CanExecute again; the null check covers the case with no
            /// subscribers.
            /// </summary>
            public void RaiseCanExecuteChanged()
            {
                if (this.CanExecuteChanged != null)
                {
                    CanExecuteChanged(this, new EventArgs());
                }
            }
        }

    }
}
