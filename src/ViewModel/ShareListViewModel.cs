/*
 * Exposes the shared UpnpZoneProvider's shares to the list view and removes one on request.
 * ShareList is rebuilt as a new collection from the provider's Content after a removal. It is also
 * rebuilt whenever the provider reports a true ChangeCommited, an IsConnected change or
 * SharesChanged. Those refreshes are marshalled to the application Dispatcher, since commits can
 * run on a task thread.
 */
namespace MusicShareClient.ViewModel {
    using Model;
    using View;

    internal class ShareListViewModel : ViewModelBase {
        #region Fields

        private System.Collections.ObjectModel.ObservableCollection<INorlaNorSharable> _shareList;
        private readonly UpnpZoneProvider _zoneInstance;

        #endregion

        #region Properties

        /// <summary>
        /// Replaced wholesale rather than edited, so the setter's notification is what refreshes
        /// the bindings.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<INorlaNorSharable> ShareList {
            get { return _shareList; }
            set {
                _shareList = value;
                OnPropertyChanged("ShareList");
            }
        }
        /// <summary>
        /// Reads straight from the provider; the private setter ignores its value and only raises
        /// the notification.
        /// </summary>
        public bool? IsConnected {
            get { return _zoneInstance.IsConnected; }
            private set {
                OnPropertyChanged("IsConnected");
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Acts only when exactly one item is selected. Returns false only after a share was
        /// removed. A cancel, missing admin rights, a Win32Exception from the check, or any other
        /// selection count all return true.
        /// </summary>
        public bool RemoveShare(object i) {
            var folders = i as System.Collections.ObjectModel.ObservableCollection<object>;

            if (folders != null && folders.Count == 1) {
                var share = folders[0] as NetworkShare;

                var info = new Popup {
                    Purpose = string.Format("Remove \"{0}\" ?", share.Name),
                    Message = "Music from this folder will no longer be shared with your NorlaNor audio system.",
                    IsCancelable = "Visible",
                    OKbtnText = "Remove",
                    Owner = System.Windows.Application.Current.MainWindow
                };

                if (info.ShowDialog() == false) {
                    return true;
                }

                try {
                    // The helper instance is created before it is used for the admin check.
                    AdminHelper.CreateInstance();
                    if (!AdminHelper.Instance.IsReallyAdmin()) {
                        System.Windows.MessageBox.Show(
                            "You do not have sufficient privileges to run execute this action.  Please log on as an administrator and try again.",
                            "NorlaNor Music Share",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Stop);
                        return true;
                    }
                }
                catch (System.ComponentModel.Win32Exception) {
                    return true;
                }

                
                _zoneInstance.RemoveShare(share);
                // Rebuilt right away, so the list reflects the removal without waiting for a
                // provider notification.
                ShareList = new System.Collections.ObjectModel.ObservableCollection<INorlaNorSharable>(_zoneInstance.Content);

                return false;
            }

            return true;
        }
        #endregion


        public ShareListViewModel()
        {
            DisplayName = "Share List";

            _zoneInstance = UpnpZoneProvider.Instance;
            ShareList = new System.Collections.ObjectModel.ObservableCollection<INorlaNorSharable>(_zoneInstance.Content);

            _zoneInstance.PropertyChanged += ZoneInstancePropertyChanged;
        }

        private void ZoneInstancePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // A ChangeCommited that reads false by dispatch time leaves the list unchanged.
            if(e.PropertyName == "ChangeCommited") {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Threading.ThreadStart) (() =>
                {
                     if (_zoneInstance.ChangeCommited) ShareList = new System.Collections.ObjectModel.ObservableCollection<INorlaNorSharable>(_zoneInstance.Content);
                }));
            }
            else if (e.PropertyName == "IsConnected") {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    (System.Threading.ThreadStart) (() => {
                        // Raising IsConnected again lets bindings on this view model pick up the
                        // provider's new connection state.
                        IsConnected = _zoneInstance.IsConnected;
                        ShareList = new System.Collections.ObjectModel.ObservableCollection<INorlaNorSharable>(_zoneInstance.Content);
                    })
                );
            }
            else if (e.PropertyName == "SharesChanged") {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    (System.Threading.ThreadStart) (() => {
                        ShareList = new System.Collections.ObjectModel.ObservableCollection<INorlaNorSharable>(_zoneInstance.Content);
                    })
                );
            }
        }
    }
}
