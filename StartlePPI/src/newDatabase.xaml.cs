/*
 * Asks for a database name. Ok closes the dialog with a true result, and Answer then reads the
 * typed text straight from the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for NewDatabase.xaml
    /// </summary>
    public partial class NewDatabase : Window
    {
        public NewDatabase()
        {
            InitializeComponent();
        }

        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Doing this after rendering lets the user type at once, replacing any existing text.
            txtAnswer.SelectAll();
            txtAnswer.Focus();
        }


        public string Answer
        {
            get { return this.txtAnswer.Text; }
        }



    }
}
