/*
 * Collects one batch of animals (quantity, gender, weight, colour and treatment), with both choice
 * lists bound to tables of the session experiment's DataSet. On Ok the entries are copied into the
 * public fields and the dialog closes with a true result, so the caller reads those fields after
 * ShowDialog returns.
 */
using StartlePPI.Classes;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;



namespace StartlePPI
{
    public partial class InsertAnimals : Window
    {
        public uint quantityValue;
        public uint weightValue;
        public string colorValue = "";
        public string genderValue = "";
        public string treatmentValue = "";
        public InsertAnimals(Session currentSession)
        {
            InitializeComponent();
            cboTreatment.ItemsSource = currentSession.MyExperiment.ExperimentDS.Tables["Treatments"].DefaultView;
            cboTreatment.DisplayMemberPath = "Name";
            cboTreatment.SelectedValuePath = "TreatmentID";
            cboGender.ItemsSource = currentSession.MyExperiment.ExperimentDS.Tables["Genders"].DefaultView;
            cboGender.SelectedValuePath = "GenderDesc";
            cboGender.DisplayMemberPath = "GenderDesc";
        }

        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            int quantity;
            int weight;
            if (!int.TryParse(txtQuantity.Text, out quantity) || !int.TryParse(txtWeight.Text, out weight))
            {
                return;
            }
            quantityValue = (uint)quantity;
            weightValue = (uint)weight;
            colorValue = txtColor.Text;
            genderValue = cboGender.Text;
            
            // treatmentValue holds the selected TreatmentID as text and keeps its empty default
            // when no treatment is picked.
            if (cboTreatment.SelectedValue != null)
            {
                treatmentValue = cboTreatment.SelectedValue.ToString();
            }
            DialogResult = true;

        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {

        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs eventArgs)
        {
            TextBox TB = (TextBox)sender;
            // Selecting later through the dispatcher lets focus handling finish first, so the
            // mouse click that focused the box does not clear the selection.
            TB.Dispatcher.BeginInvoke(new Action(() => TB.SelectAll()));
        }

        private void TextBoxNumberOnlyValidation(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            // Any non-digit character marks the keystroke handled, so it is never inserted into
            // the box.
            e.Handled = regex.IsMatch(e.Text);
        }

    }
}
