// Stand-in for HelixToolkit.Wpf (not served by the registry here): only the types and XAML tags
// that StartlePPI uses. HelixViewport3D is a plain Viewport3D in a border; DefaultLights is an
// ambient and a directional light.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    [ContentProperty(nameof(Children))]
    public class HelixViewport3D : ContentControl
    {
        private readonly Viewport3D viewport = new Viewport3D();

        public HelixViewport3D()
        {
            Content = viewport;
        }

        public Visual3DCollection Children => viewport.Children;

        public bool ShowCoordinateSystem { get; set; }
    }

    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            var group = new Model3DGroup();
            group.Children.Add(new AmbientLight(Color.FromRgb(80, 80, 80)));
            group.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -1)));
            Content = group;
        }
    }
}
