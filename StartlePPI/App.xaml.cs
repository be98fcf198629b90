/*
 * The program's start: opens the main window.
 */
namespace StartlePPI
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
