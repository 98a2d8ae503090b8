using System.Windows;
using System.Windows.Controls;
using PrineLix.Clasess;

namespace PrineLix.Forms
{
    /// <summary>
    /// Interaction logic for SaveRecoveryWindow.xaml
    /// </summary>
    public partial class SaveRecoveryWindow : Window
    {
        public SaveRecoveryResult Result { get; private set; }
        public SaveRecoveryWindow(Window _owner)
        {
            Owner = _owner;
            InitializeComponent();
            Loaded += SaveRecoveryWindow_Loaded;
        }

        /// <summary>
        /// Result is reset to None on each load; closing the window any other way leaves it at
        /// None.
        /// </summary>
        private void SaveRecoveryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Result = SaveRecoveryResult.None;
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            Result = SaveRecoveryResult.Save;
            Close();
        }

        private void ButtonRecover_Click(object sender, RoutedEventArgs e)
        {
            Result = SaveRecoveryResult.Recovery;
            Close();
        }
    }
}
