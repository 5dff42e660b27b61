/*
 * Shows the share list bound to a ShareListViewModel, and starts the add and remove flows from its
 * buttons.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using MusicShareClient.ViewModel;

namespace MusicShareClient.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ShareListViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new ShareListViewModel();
            DataContext = _viewModel;
        }

        private void AddBtnClick(object sender, RoutedEventArgs e)
        {
            // AddSelection is shown modally, and only the result "AddLocation" leads on to
            // AddLocation with the chosen path; any other result ends the add.
            var selection = new AddSelection { Owner = this };
            selection.ShowDialog();
            // AddLocation commits the work list that AddSelection queued.
            if (selection.Result == "AddLocation")
                new AddLocation(selection.PathSelected) { Owner = this }.ShowDialog();
        }

        private void RemoveBtnClick(object sender, RoutedEventArgs e)
        {
            // The selection is copied into a new collection, so the view model works on a snapshot
            // that later selection changes do not alter.
            _viewModel.RemoveShare(new ObservableCollection<object>(ShareListView.SelectedItems.Cast<object>()));
        }
    }
}
