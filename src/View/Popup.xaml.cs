/*
 * A modal message box whose purpose, message, OK caption and Cancel visibility are properties
 * bound through the window itself as its data context. Each setter raises PropertyChanged, so a
 * value changed after the window is shown still updates its binding. The OK and Cancel handlers
 * set DialogResult, which closes a window opened with ShowDialog and makes ShowDialog return true
 * or false.
 */
using System.ComponentModel;
using System.Windows;

namespace MusicShareClient.View
{
    /// <summary>
    /// Interaction logic for Popup.xaml
    /// </summary>
    public partial class Popup : Window, INotifyPropertyChanged
    {
        private string _purpose;
        private string _message;
        /// <summary>
        /// Cancel stays hidden unless a caller sets another Visibility name, such as "Visible".
        /// </summary>
        private string _isCancelable = "Collapsed";
        private string _okBtnText = "OK";

        public string Purpose { get { return _purpose; } set { _purpose = value; OnPropertyChanged("Purpose"); } }

        public string Message { get { return _message; } set { _message = value; OnPropertyChanged("Message"); } }

        /// <summary>
        /// The Visibility name of the Cancel button.
        /// </summary>
        public string IsCancelable { get { return _isCancelable; } set { _isCancelable = value; OnPropertyChanged("IsCancelable"); } }

        public string OKbtnText { get { return _okBtnText; } set { _okBtnText = value; OnPropertyChanged("OKbtnText"); } }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public Popup()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws InvalidOperationException when the popup was opened with
            // Show rather than ShowDialog.
            this.DialogResult = false;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
