/*
 * The protocol editor control: shows the script's blocks as cards built from their descriptors,
 * in a scrolling canvas, keeps the palette of blocks that can be added, and highlights the card
 * of the block that is running.
 */
namespace ScratchNet
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class GraphicScriptEditor : UserControl
    {
        private readonly ScrollViewer scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly StackPanel cards = new StackPanel();
        private readonly Dictionary<Node, Control> editors = new Dictionary<Node, Control>();
        private readonly Dictionary<Node, Node> parents = new Dictionary<Node, Node>();
        private Script script;
        private Control highlighted;

        public GraphicScriptEditor()
        {
            SBCanvas.Children.Add(cards);
            scroller.Content = SBCanvas;
            Content = scroller;
        }

        public Canvas SBCanvas { get; } = new Canvas();

        public bool IsModified { get; set; }

        public IList<Node> ToolBar { get; private set; } = new List<Node>();

        public Script Script
        {
            get { return script; }
            set
            {
                script = value;
                Rebuild();
            }
        }

        public double ScrollerVerticalOffset
        {
            get { return scroller.VerticalOffset; }
            set { scroller.ScrollToVerticalOffset(value); }
        }

        public double ScrollerHorizontalOffset
        {
            get { return scroller.HorizontalOffset; }
            set { scroller.ScrollToHorizontalOffset(value); }
        }

        public void SetToolBar(IEnumerable<Node> blocks)
        {
            ToolBar = blocks.ToList();
        }

        public Control FindEditorFor(Node node)
        {
            return node != null && editors.TryGetValue(node, out Control editor) ? editor : null;
        }

        public Node FindParent(Node node)
        {
            return node != null && parents.TryGetValue(node, out Node parent) ? parent : null;
        }

        public void Highlight(Control editor, object value = null)
        {
            ClearHighlight();
            highlighted = editor;
            if (editor != null)
            {
                editor.BorderBrush = Brushes.OrangeRed;
                editor.ToolTip = value;
            }
        }

        public void ClearHighlight()
        {
            if (highlighted != null)
            {
                highlighted.BorderBrush = Brushes.Gray;
                highlighted.ToolTip = null;
                highlighted = null;
            }
        }

        private void Rebuild()
        {
            cards.Children.Clear();
            editors.Clear();
            parents.Clear();
            if (script != null)
            {
                foreach (Statement statement in script.Body)
                {
                    Add(statement, null, 0);
                }
            }
        }

        private void Add(Statement statement, Node parent, int depth)
        {
            var line = new WrapPanel();
            foreach (ItemDescriptor item in statement.Descriptor)
            {
                line.Children.Add(new TextBlock { Text = System.Convert.ToString(item.Value), Margin = new Thickness(2) });
            }

            var card = new ContentControl { Content = line, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(depth * 16, 2, 2, 2) };
            cards.Children.Add(card);
            editors[statement] = card;
            if (parent != null)
            {
                parents[statement] = parent;
            }

            IEnumerable<Statement> body = (statement as BlockStatement)?.Body ?? (statement as FunctionDeclaration)?.Body.Body;
            foreach (Statement child in body ?? Enumerable.Empty<Statement>())
            {
                Add(child, statement, depth + 1);
            }
        }
    }
}
