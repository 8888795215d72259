/*
 * Shows a splash window whose progress bar and percentage rise by one every 30 ms, change the
 * status text at set steps, and at 100 open MainWindow and close themselves.
 */
using System.Windows;
using System.Windows.Threading;

namespace WelroTor
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Runs on the UI thread, so Timer_Tick can update controls directly.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private int _step = 0;

        public SplashWindow()
        {
            InitializeComponent();

            // 30 ms toplam ~3 sn
            _timer.Interval = System.TimeSpan.FromMilliseconds(30);
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        private void Timer_Tick(object sender, System.EventArgs e)
        {
            // _step feeds both the bar value and the percent label, so 100 ticks of 30 ms give
            // about 3 seconds.
            _step += 1;
            BarLoad.Value = _step;
            TxtPercent.Text = _step + "%";

            if (_step == 32) TxtStatus.Text = "Oyun kütüphanesi ve süreçler derleniyor...";
            else if (_step == 68) TxtStatus.Text = "Optimizasyon motoru hazırlanıyor...";
            else if (_step == 90) TxtStatus.Text = "WelroTor başlatılıyor...";

            if (_step >= 100)
            {
                // Stopped first so no later tick repeats the startup while MainWindow is being
                // built.
                _timer.Stop();
                try
                {
                    var main = new MainWindow();
                    // The main window is registered and shown before the splash closes, so an
                    // application window stays open when this one goes.
                    Application.Current.MainWindow = main;
                    main.Show();
                    Close();
                }
                catch (System.Exception ex)
                {
                    // On failure the error text is shown and the splash stays open, with its timer
                    // already stopped.
                    MessageBox.Show(ex.ToString(), "Başlatma Hatası");
                }
            }
        }
    }
}
