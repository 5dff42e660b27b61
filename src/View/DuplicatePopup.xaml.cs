/*
 * Dialog window that binds to itself to show a message and a folder list, and reports the user's
 * choice through DialogResult: true from one button and false from cancel.
 */
using System.ComponentModel;
using System.Windows;

namespace MusicShareClient.View
{
    /// <summary>
    /// Interaction logic for DuplicatePopup.xaml
    /// </summary>
    public partial class DuplicatePopup : Window, INotifyPropertyChanged
    {
        private string _message;

        /// <summary>
        /// The setter raises change notification, so a value assigned after construction still
        /// reaches the bound view.
        /// </summary>
        public string Message { get { return _message; } set { _message = value; OnPropertyChanged("Message"); } }
        
        private string _folders;

        public string Folders { get { return _folders; } set { _folders = value; OnPropertyChanged("Folders"); } }


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        public DuplicatePopup()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // When the window is shown with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return this value.
            this.DialogResult = false;
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
