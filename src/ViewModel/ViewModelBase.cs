namespace MusicShareClient.ViewModel
{
    /// <summary>
    /// Base of the view models, named for display.
    /// </summary>
    public abstract class ViewModelBase : NotifyPropertyChangedBase
    {
        public string DisplayName { get; protected set; }
    }
}
