/*
 * Splash window shown while the main window initializes, and closed once startup, including the
 * heartbeat thread launch, finishes.
 */
namespace Calibrator
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash : Window
    {
        public Splash()
        {
            this.InitializeComponent();
        }
    }
}
