namespace ScratchNet
{
    public class GraphicScriptEditor : System.Windows.Controls.UserControl
    {
    }
}
