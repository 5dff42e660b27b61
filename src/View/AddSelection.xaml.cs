/*
 * Lets the user pick where the music to share comes from and stages that share before the window
 * closes. The Next handler first requires admin rights. It then runs the search wizard, loops over
 * a folder picker for a specific folder, or hands the radio choice to the view model's
 * NextCmdExecute. A Result of "AddLocation" tells the caller that share work was queued. The view
 * model signals this through its GoToAddLocation notification, which the handler here turns into
 * Result and a close.
 */
namespace MusicShareClient.View
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using ViewModel;
    using Model;
    using System.Windows.Forms;
    using log4net;

    /// <summary>
    /// Interaction logic for AddSelection.xaml
    /// </summary>
    public partial class AddSelection
    {
        #region Fields

        /// <summary>
        /// Stays null unless share work was queued; callers compare it against "AddLocation".
        /// </summary>
        public string Result;
        /// <summary>
        /// Last folder returned by the picker, stored before it is checked or added.
        /// </summary>
        public string PathSelected;
        private readonly AddSelectionViewModel _viewModel;

        #endregion

        #region Properties
        #endregion

        public AddSelection()
        {
            InitializeComponent();
            _viewModel = new AddSelectionViewModel();
            this.DataContext = _viewModel;

            _viewModel.PropertyChanged += ViewModelPropertyChanged;
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // GoToAddLocation's getter checks WorkList, so Result is set only when work is
            // pending, but the window closes either way.
            if (propertyChangedEventArgs.PropertyName == "GoToAddLocation")
            {
                if (_viewModel.GoToAddLocation)
                {
                    Result = "AddLocation";
                }

                this.Close();
            }
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            Logger.Info("Cancel button clicked");
            this.Close();
        }

        private void NextBtnClick(object sender, RoutedEventArgs e)
        {
            Logger.Info("Next button clicked");

            //Might be an inclusive action, so check that we have admin provilege at this time

            try
            {
                // The admin check runs before any branch; a Win32Exception from it ends the click
                // silently, with no message.
                if (!AdminHelper.Instance.IsReallyAdmin())
                {
                    System.Windows.MessageBox.Show(
                        "You do not have sufficient privileges to run execute this action.  Please log on as an administrator and try again.",
                        "NorlaNor Music Share",
                        MessageBoxButton.OK,
                        MessageBoxImage.Stop);
                    return;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return;
            }


            // If the wizard does not report AddLocation, control falls through to NextCmdExecute
            // below.
            if (SearchRadioBtn.IsChecked == true)
            {   // Launch Wizard
                var loc = new SearchForMusic { Owner = Window.GetWindow(this) };
                loc.ShowDialog();

                if (loc.Result == "AddLocation")
                {
                    Result = "AddLocation";  // This is a parameter for view/model to call "ChangeView" so let's not mess is with olds parameters :)
                    Close();
                }
            }
            else if (SpecificFolderRadioBtn.IsChecked == true)
                {
                    // Loops until a share is staged or the user gives up; each continue reopens
                    // the folder picker.
                    while (true)
                    {
                        var path = OpenFolderDialog();
                        if (path == null)   // Cancel was pressed in the FolderSelect so, bail out.
                        {
                            return;
                        }

                        if (path == "")   // No directory selected.  Go back to start.
                        {
                            continue;
                        }

                        PathSelected = path;

                        // Local, unmapped paths are added directly, while UNC paths and mapped
                        // drives need credentials through PasswordDialog first. For example,
                        // C:\Music goes straight to AddPath, but \\server\music asks for a
                        // password.
                        if (!(new Uri(path)).IsUnc && !AdminHelper.IsAMappedDrive(path))
                        {
                            // FailRootDrive reopens the picker. Fail closes the window without
                            // setting Result, and Success sets Result before closing.
                            switch (_viewModel.AddPath(path))
                            {
                                case AddSelectionViewModel.AddPathReason.FailRootDrive:
                                    continue;
                                case AddSelectionViewModel.AddPathReason.Success:
                                    Result = "AddLocation";// This is a parameter for view/model to call "ChangeView" so let's not mess is with olds parameters :)
                                    break;
                            }

                            Close();
                            return;
                        }

                        //Else
                        var diag = new PasswordDialog(path) { Owner = this };
                        diag.ShowDialog();

                        // A cancelled or unsuccessful credentials prompt reopens the picker rather
                        // than closing the window.
                        if (!diag.Successful)
                        {
                            continue;
                        }

                        switch (_viewModel.AddPath(diag.Share))
                        {
                            case AddSelectionViewModel.AddPathReason.FailRootDrive:
                                continue;
                            case AddSelectionViewModel.AddPathReason.Success:
                                Result = "AddLocation";
                                break;
                        }

                        Close();
                        return;
                    }
                }

            // Reached for the other radio choices and for a wizard that did not add anything; the
            // folder branch always returns before this.
            _viewModel.NextCmdExecute(new Object());
        }

        /// <summary>
        /// Using traditional logging as opposed to trace logging because this class is extensive and 
        /// we have alternative, more verbose traceable code in place.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AddSelection));

        /// <summary>
        /// Returns null when the dialog is not confirmed with OK, and otherwise the selected path,
        /// which can be empty, so callers can tell a cancel apart from no selection.
        /// </summary>
        private string OpenFolderDialog()
        {
            var dialog = new FolderBrowserDialog
                             {
                                 Description = "Please select the folder you want :",
                                 ShowNewFolderButton = false
                             };

            var dialogResult = dialog.ShowDialog();

            System.Diagnostics.Trace.WriteLine("SelectedPath: " + dialog.SelectedPath);
            return dialogResult != System.Windows.Forms.DialogResult.OK
                       ? null
                       : dialog.SelectedPath;
        }
    }
}
