/*
 * Hosts a SearchForMusicViewModel as the data context and closes when that view model reports
 * AddDone, copying its value into the public Result field for the caller. Both that path and
 * Cancel stop the view model's scanning before closing. Column header clicks sort the list by the
 * header's Tag, and the list starts sorted by Folder ascending.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MusicShareClient.ViewModel;

namespace MusicShareClient.View
{
    /// <summary>
    /// Interaction logic for SearchForMusic.xaml
    /// </summary>
    public partial class SearchForMusic : Window
    {
        /// <summary>
        /// Stays null unless the window closed through the AddDone path.
        /// </summary>
        public string Result;
        private readonly SearchForMusicViewModel _viewModel;
        private string _sortField;
        private ListSortDirection _sortDirection;
        public SearchForMusic()
        {
            this.InitializeComponent();
            this._viewModel = new SearchForMusicViewModel();
            this.DataContext = this._viewModel;
            this._viewModel.PropertyChanged += ViewModelPropertyChanged;
            this._sortField = "Folder";
            this._sortDirection = ListSortDirection.Ascending;
            this.SortList(this._sortField, this._sortDirection);
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every other view-model property change is ignored.
            if (e.PropertyName != "AddDone") return;
            this.Result = this._viewModel.AddDone;
            this._viewModel.StopScanning();
            this.Close();
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            this._viewModel.StopScanning();
            this.Close();
        }

        private void SortClick(object sender, RoutedEventArgs e)
        {
            var column = sender as GridViewColumnHeader;
            if (column == null) return;
            var by = column.Tag as string;
            // Clicking the sorted column again flips its direction, so Folder goes from ascending
            // to descending, while a different column starts ascending.
            if (by == this._sortField)
            {
                this._sortDirection = this._sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            } else
            {
                this._sortField = by;
                this._sortDirection = ListSortDirection.Ascending;
            }
            this.SortList(this._sortField, this._sortDirection);
        }

        private void SortList(string field, ListSortDirection dir)
        {
            // Clearing first keeps a single sort key, so the list is sorted by the chosen column
            // alone.
            if (this.List.Items.SortDescriptions.Count > 0)
            {
                this.List.Items.SortDescriptions.Clear();
            }
            this.List.Items.SortDescriptions.Add(new SortDescription(field, dir));
        }
    }
}
