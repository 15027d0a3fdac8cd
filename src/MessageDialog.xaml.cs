/*
 * Modal dialog with a message and one or two buttons, built only through Ask or Show. Ask returns
 * true only when Yes is clicked. The No button, the close cross and closing without a choice all
 * give false.
 */
using System.Windows;
using System.Windows.Input;

namespace BrataRen
{
    public partial class MessageDialog : Window
    {
        private MessageDialog(Window owner, string message, string yes, string no)
        {
            InitializeComponent();
            Owner = owner;
            MessageText.Text = message;
            YesButton.Content = yes;
            // A null no label hides the second button, which turns the dialog into a single-button
            // message.
            if (no == null) NoButton.Visibility = Visibility.Collapsed;
            else NoButton.Content = no;
        }

        public static bool Ask(Window owner, string message, string yes, string no)
        {
            // ShowDialog returns a nullable bool, so a null result also counts as false.
            return new MessageDialog(owner, message, yes, no).ShowDialog() == true;
        }

        public static void Show(Window owner, string message, string ok)
        {
            new MessageDialog(owner, message, ok, null).ShowDialog();
        }

        /// <summary>
        /// Setting DialogResult closes the window and ends ShowDialog.
        /// </summary>
        private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void No_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
