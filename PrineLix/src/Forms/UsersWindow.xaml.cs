using System.Windows;
using System.Windows.Controls;
using PrineLix.Clasess;

namespace PrineLix.Forms
{
    /// <summary>
    /// Interaction logic for UsersWindow.xaml
    /// </summary>
    public partial class UsersWindow : Window
    {
        public UsersWindow(Window _owner)
        {
            this.Owner = _owner;
            InitializeComponent();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var tools = new Tools();
            // Preselecting the first row enables OK through the selection handler.
            var users = tools.GetListUserInfo();

            foreach (var user in users)
            {
                this.dGridUsers.Items.Add(user);
            }
            if (this.dGridUsers.Items.Count > 0)
                this.dGridUsers.SelectedIndex = 0;

            this.dGridUsers.Focus();
        }

        private void dGridUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // OK stays enabled only while a row is selected, so DialogResult true always comes
            // with a selection.
            this.ButtonOk.IsEnabled = this.dGridUsers.SelectedIndex >= 0;
        }
    }
}
