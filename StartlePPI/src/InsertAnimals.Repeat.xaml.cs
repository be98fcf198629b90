/*
 * A dialog that collects the details of a group of animals: quantity, weight, color, gender and
 * treatment. The constructor binds the two combo boxes to the session experiment's Treatments and
 * Genders tables. The OK handler parses the numeric fields and copies every entry into the public
 * fields, then sets DialogResult to true to close the dialog.
 */
using StartlePPI.Classes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StartlePPI
{
    /// <summary>
    /// Lógica de interacción para InsertAnimals.xaml
    /// </summary>
    public partial class InsertAnimals : Window
    {
        public uint quantityValue, weightValue;
        public string colorValue = "", genderValue = "", treatmentValue = "";

        public InsertAnimals(Session currentSession)
        {
            InitializeComponent();

            // Shows the treatment Name but uses TreatmentID as the selected value, which the OK
            // handler stores as text.
            cboTreatment.ItemsSource    = currentSession.MyExperiment.ExperimentDS.Tables["Treatments"].DefaultView;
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
            // If either box fails to parse, for example when it is empty, the handler returns
            // without setting DialogResult, so the dialog stays open.
            if (!int.TryParse(txtQuantity.Text, out quantity) || !int.TryParse(txtWeight.Text, out weight))
            {
                return;
            }
            quantityValue = (uint)quantity;
            weightValue = (uint)weight;
            colorValue = txtColor.Text;
            genderValue = cboGender.Text;
            // With no treatment selected, treatmentValue keeps its earlier value, which starts as
            // empty.
            if (cboTreatment.SelectedValue != null)
            {
                treatmentValue = cboTreatment.SelectedValue.ToString();
            }
            DialogResult = true;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // The selection is queued on the dispatcher so it runs after the current focus and
            // input handling has finished.
            textBox.Dispatcher.BeginInvoke(new System.Action(() => textBox.SelectAll()));
        }

        private void TextBoxNumberOnlyValidation(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            // Marking the event handled rejects typed text containing any non-digit, such as "-"
            // or "5a".
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
