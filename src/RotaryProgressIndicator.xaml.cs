using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace MusicShareClient
{
    /// <summary>
    /// Interaction logic for RotaryProgressIndicator.xaml
    /// </summary>
    public partial class RotaryProgressIndicator : UserControl, INotifyPropertyChanged
    {
        #region Public Members

        private int _rotateAngle;

        public int RotateAngle { get { return _rotateAngle; } set { _rotateAngle = value; this.OnPropertyChanged("RotateAngle"); } }

        private int _rotationCenter;

        public int RotationCenter { get { return _rotationCenter; } set { _rotationCenter = value; this.OnPropertyChanged("RotationCenter"); } }
        /// <summary>
        /// Write-only: true shows the dark image, false the light one.
        /// </summary>
        public bool IsProgressIndicatorDark { set { this.Loader.Source = new BitmapImage(new Uri(value ? "pack://application:,,,/MusicShare;component/Images/loader_dark.png" : "pack://application:,,,/MusicShare;component/Images/loader_light.png")); } }

        #endregion
        private Boolean _running = true;
        private volatile int _loop;

        public RotaryProgressIndicator()
        {
            this.InitializeComponent();
            this.DataContext = this;
            this.IsVisibleChanged += RotaryProgressIndicatorIsVisibleChanged;
        }

        /// <summary>
        /// Each time the control becomes visible a new background loop starts. Hiding it clears
        /// _running, and each change moves _loop on, so the loop ends after its current sleep.
        /// </summary>
        private void RotaryProgressIndicatorIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _running = this.IsVisible;
            var loop = ++_loop;
            if (_running == false)
            {
                return;
            }
            Task.Factory.StartNew(() =>
            {
                while (_running && loop == _loop)
                {
                    Thread.Sleep(100);
                    // Zero means not yet set, so this runs only until a nonzero value is stored.
                    // Half the height, read on the UI thread, is used for both X and Y, so a
                    // 40-high image turns about (20, 20).
                    if(RotationCenter == 0)
                    {
                        RotationCenter = Dispatcher.Invoke(() => (int)ActualHeight / 2);
                    }
                    // Steps 30 degrees every 100 ms: 12 steps, or about 1.2 s, per full turn. The
                    // modulo wraps 330 + 30 back to 0.
                    RotateAngle = (_rotateAngle + 30) % 360;
                }
            });
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
