/*
 * Loads the layout of a small "Please wait" window that holds one message text block.
 */
using System.Windows;
using System.Windows.Controls;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for ModalWindow.xaml
    /// </summary>
    public partial class ModalWindow : Window
    {
        public ModalWindow()
        {
            InitializeComponent();
        }
        
    }
}
