/*
 * Shows a progress window while the shared UpnpZoneProvider commits its queued share changes, and
 * closes it once the commit is reported. The constructor subscribes to the provider's
 * PropertyChanged and then starts CommitChanges. The handler reacts only to a ChangeCommited that
 * reads true. It then either closes the window, reports a UPnP problem, or, on failure, lists the
 * failed items, asks for credentials for each failed NetworkShare and recommits in the background.
 * Handler work is pushed to the window's Dispatcher because that recommit runs on a task thread,
 * and CloseWindow is the only place the handler is unsubscribed.
 */
namespace MusicShareClient.View {
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Automation.Peers;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using Model;

    /// <summary>
    /// Interaction logic for AddLocation.xaml
    /// </summary>
    public partial class AddLocation : Window {
        #region Fields

        /// <summary>
        /// Chooses only the caption shown in Purpose; the commit that follows is the same for both
        /// values.
        /// </summary>
        public enum PurposeValue {
            Adding,
            Removing
        }

        private const string AddingString = "Adding new share to NorlaNor...";
        private const string RemoveString = "Removing a share from NorlaNor...";

        /// <summary>
        /// Provider instance that is also the DataContext, so the bindings and the event handler
        /// read the same state.
        /// </summary>
        private readonly UpnpZoneProvider _zoneInstance;
        private readonly string _pathSelected;

        #endregion

        #region Properties
        #endregion

        public AddLocation(string pathSelected = null, PurposeValue purpose = PurposeValue.Adding) {
            InitializeComponent();
            Purpose.Text = (purpose == PurposeValue.Adding ? AddingString : RemoveString);

            ProgressIndicator.IsProgressIndicatorDark = true;
            _zoneInstance = UpnpZoneProvider.Instance;
            DataContext = _zoneInstance;
            
            // Kept non-null because it becomes the message of the UPnP problem popup.
            _pathSelected = pathSelected ?? String.Empty;

            // One way to handle the end of creating shares is to wait for the name "ChangeCommited" to be signalled for the UpnpZoneProvider
            _zoneInstance.PropertyChanged += ZoneInstancePropertyChanged;

            // Subscribing before this call means even a commit that finishes quickly still reaches
            // the handler.
            _zoneInstance.CommitChanges();
        }

        /// <summary>
        /// Ignores every other property and any ChangeCommited that reads false. IsConnected is a
        /// nullable bool, so null and false both fall through to the final CloseWindow.
        /// </summary>
        private void ZoneInstancePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if(e.PropertyName == "ChangeCommited" && _zoneInstance.ChangeCommited) {
                if(_zoneInstance.IsConnected == true) {
                    // UPnP problems -- Only connectivity and not actual problems processing (exceptions)
                    if(_zoneInstance.UpnpProblem) {
                        // Clears the flag and shows a popup; the window is not closed on this
                        // path.
                        HandleUpnpProblem();
                        return;
                    }

                    // Some other annoying problems 
                    if(!_zoneInstance.Success) {
                        Dispatcher.BeginInvoke( (ThreadStart) (() => {
                            string msg;
                            // String entries in FailedItem are joined one per line; when there are
                            // none, a generic credentials message is shown instead.
                            if(_zoneInstance.FailedItem.OfType<string>().Count() != 0) {
                                msg = string.Empty;
                                foreach(string s in _zoneInstance.FailedItem.OfType<string>()) {
                                    msg += s + "\r\n";
                                }

                                var info = new Popup {
                                    Purpose = "Problem Adding Share",
                                    Message = msg,
                                    Owner = Application.Current.MainWindow
                                };
                                info.ShowDialog();
                            }
                            else {
                                var info = new Popup {
                                    Purpose = "Problem Adding Share",
                                    Message = "Please check the username and password, and try again.\r\n",
                                    Owner = Application.Current.MainWindow
                                };
                                info.ShowDialog();
                            }

                            if(_zoneInstance.FailedItem != null) {
                                // Each failed NetworkShare gets its own password prompt. A
                                // successful prompt queues the corrected share, while a cancelled
                                // one empties WorkList so that nothing is recommitted.
                                foreach(var s in _zoneInstance.FailedItem.OfType<NetworkShare>()) {
                                    var passwdDialog = new PasswordDialog(s.NetworkPath) { Owner = Application.Current.MainWindow };
                                    passwdDialog.ShowDialog();

                                    if(passwdDialog.Successful) {
                                        _zoneInstance.AddShare(passwdDialog.Share);
                                    }
                                    else {
                                        _zoneInstance.WorkList.Clear();
                                    }
                                }
                            }

                            // Remaining work is committed again off the UI thread and the window
                            // stays open; that commit raises ChangeCommited again and re-enters
                            // this handler.
                            if(_zoneInstance.WorkList.Count != 0) {
                                Task.Factory.StartNew(() => {
                                    _zoneInstance.CommitChanges();
                                });

                                return;
                            }

                            CloseWindow();

                        }));

                        return;
                    }

                    CloseWindow();
                    return;
                }

                CloseWindow();
            }
        }

        /// <summary>
        /// Unsubscribes on the UI thread before closing, so a closed window no longer reacts to
        /// later commits of the shared provider.
        /// </summary>
        public void CloseWindow() {
            Dispatcher.BeginInvoke( (ThreadStart) (() => {
                _zoneInstance.PropertyChanged -= ZoneInstancePropertyChanged;
                Close();
            }));
        }

        /// <summary>
        /// Resets UpnpProblem before showing the popup, so it reads false at the next commit unless
        /// it is set again.
        /// </summary>
        private void HandleUpnpProblem() {
            _zoneInstance.UpnpProblem = false;
            Dispatcher.BeginInvoke((ThreadStart) (() => {
                var info = new Popup {                    
                    Purpose = "Problem Adding Share (UPnP)",
                    Message = _pathSelected,
                    Owner = Application.Current.MainWindow
                };

                info.ShowDialog();    
            }));
        }

        
    }
}
