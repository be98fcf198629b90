/*
 * Asks for the name of a new experiment: the name dialog of NewDatabase under the experiment's
 * title; Answer holds the typed name after ShowDialog returns true.
 */
namespace StartlePPI
{
    public class NewExperimentDialog : NewDatabase
    {
        public NewExperimentDialog()
        {
            Title = "New experiment";
        }
    }
}
