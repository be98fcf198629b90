/*
 * The protocol editor control: a palette of the blocks that can be added, with Add and Remove,
 * over the script's blocks shown as cards built from their descriptors in a scrolling canvas. A
 * click selects a card; Add puts a new copy of the chosen palette block into the selected START,
 * Repeat or Randomize block, or after the selected block, or with nothing selected into the START
 * block. Each input of a card edits its block's value; a value that the input refuses is put
 * back and the input is marked. Every change sets IsModified. The card of the block that is
 * running can be highlighted.
 */
namespace ScratchNet
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Builds the protocol editor: a palette with Add and Remove over one card per script block,
    /// drawn in a scrolling canvas. Rebuild recreates every card and the editors and parents maps
    /// from the script after each Add, Remove or new Script. Add and Remove depend on those maps,
    /// through ListOf, to find the list that holds the selected block, so the maps must match the
    /// script's current shape. Card inputs write straight into the blocks through their
    /// descriptors. Highlight recolours one card at a time, found by node through FindEditorFor.
    /// </summary>
    public class GraphicScriptEditor : UserControl
    {
        private readonly ScrollViewer scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly StackPanel cards = new StackPanel();
        private readonly ComboBox palette = new ComboBox { MinWidth = 180, Margin = new Thickness(2) };
        /// <summary>
        /// Maps each statement, and the expression held by an ExpressionStatement, to its card; it
        /// is rebuilt by Rebuild and is stale until Rebuild runs again.
        /// </summary>
        private readonly Dictionary<Node, Control> editors = new Dictionary<Node, Control>();
        /// <summary>
        /// Maps a child to the statement whose body holds it; top-level statements have no entry,
        /// so ListOf falls back to the script's own list.
        /// </summary>
        private readonly Dictionary<Node, Node> parents = new Dictionary<Node, Node>();
        private Script script;
        private Control highlighted;
        private Statement selected;

        public GraphicScriptEditor()
        {
            SBCanvas.Children.Add(cards);
            // A canvas takes no size from its children, so it follows the cards' size to scroll.
            cards.SizeChanged += (s, e) =>
            {
                SBCanvas.Width = cards.ActualWidth;
                SBCanvas.Height = cards.ActualHeight;
            };
            scroller.Content = SBCanvas;
            var add = new Button { Content = "Add", Margin = new Thickness(2), Padding = new Thickness(8, 0, 8, 0) };
            var remove = new Button { Content = "Remove", Margin = new Thickness(2), Padding = new Thickness(8, 0, 8, 0) };
            // With no palette entry chosen, SelectedIndex is -1, which AddBlock's range check
            // ignores.
            add.Click += (s, e) => AddBlock(palette.SelectedIndex);
            remove.Click += (s, e) => RemoveSelected();
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(palette);
            bar.Children.Add(add);
            bar.Children.Add(remove);
            var layout = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            layout.Children.Add(bar);
            layout.Children.Add(scroller);
            Content = layout;
        }

        public Canvas SBCanvas { get; } = new Canvas();

        public bool IsModified { get; set; }

        /// <summary>
        /// The templates of the palette; AddBlock uses only their types, so a new block starts with
        /// its constructor's defaults, not the template's values.
        /// </summary>
        public IList<Node> ToolBar { get; private set; } = new List<Node>();

        public Script Script
        {
            get { return script; }
            set
            {
                script = value;
                // A selection from the previous script would point at a block that is not in this
                // one, so it is dropped before the cards are rebuilt.
                selected = null;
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
            // The titles are listed in ToolBar's order, so the palette's SelectedIndex is also an
            // index into ToolBar.
            palette.ItemsSource = ToolBar.Select(Title).ToList();
            palette.SelectedIndex = 0;
        }

        public Control FindEditorFor(Node node)
        {
            return node != null && editors.TryGetValue(node, out Control editor) ? editor : null;
        }

        public Node FindParent(Node node)
        {
            return node != null && parents.TryGetValue(node, out Node parent) ? parent : null;
        }

        /// <summary>
        /// Only one card is highlighted at a time; the value, if any, becomes the card's tooltip.
        /// Highlighting changes only the border colour, so a selected card keeps its thicker
        /// border.
        /// </summary>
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

        /// <summary>The name of a block in the palette: a statement's word and action, such as "FAN Start", or a stimulus's name.</summary>
        private static string Title(Node block)
        {
            Descriptor card = (block as Statement)?.Descriptor ?? (block as Expression)?.Descriptor ?? new Descriptor();
            // Joins the leading text items with no separator: two for a statement, one for an
            // expression. The START card has the single item "START ", so its title is "START".
            return string.Concat(card.TakeWhile(i => i is TextItemDescriptor).Take(block is Statement ? 2 : 1).Select(i => ((TextItemDescriptor)i).Text)).Trim();
        }

        /// <summary>The list of blocks that holds statement: its parent's body, or the script's.</summary>
        private List<Statement> ListOf(Statement statement)
        {
            // A top-level block has no parent entry, and a parent that has no body is not a list
            // holder, so either case yields the script's top-level list.
            return (FindParent(statement) as IBodyStatement)?.Body.Body ?? script.Body;
        }

        private void AddBlock(int index)
        {
            if (index < 0 || index >= ToolBar.Count)
            {
                return;
            }

            if (script == null)
            {
                // With no script, a new empty one is created so the first block has a list to go
                // into; the Rebuild at the end shows it.
                script = new Script();
            }

            Node template = ToolBar[index];
            Node block = (Node)Activator.CreateInstance(template.GetType());
            // A stimulus (an expression) cannot sit in a statement list directly, so it is wrapped
            // in an ExpressionStatement.
            Statement statement = block as Statement ?? new ExpressionStatement { Expression = (Expression)block };
            // START, Repeat or Randomize takes the new block at the end of its body; a START block
            // is never put inside another body this way.
            if (selected is IBodyStatement holder && !(statement is FunctionDeclaration))
            {
                holder.Body.Body.Add(statement);
            }
            else if (selected != null)
            {
                List<Statement> list = ListOf(selected);
                list.Insert(list.IndexOf(selected) + 1, statement);
            }
            else
            {
                // With nothing selected, the block goes into the first top-level START block; a
                // START block itself, or any block when there is no START block, is appended to
                // the top level.
                List<Statement> list = (script.Body.OfType<FunctionDeclaration>().FirstOrDefault() is FunctionDeclaration start && !(statement is FunctionDeclaration)) ? start.Body.Body : script.Body;
                list.Add(statement);
            }

            // The new block becomes the selection, so repeated Adds follow it: with Repeat
            // selected, two FanStart Adds put the first at the end of Repeat's body and the second
            // right after the first.
            selected = statement;
            IsModified = true;
            Rebuild();
        }

        private void RemoveSelected()
        {
            if (selected == null)
            {
                return;
            }

            // Removing a block that holds a body also removes every block inside it.
            ListOf(selected).Remove(selected);
            selected = null;
            IsModified = true;
            Rebuild();
        }

        private void Rebuild()
        {
            cards.Children.Clear();
            editors.Clear();
            parents.Clear();
            // The old cards are discarded, so no card is highlighted afterwards until Highlight is
            // called again.
            highlighted = null;
            if (script != null)
            {
                foreach (Statement statement in script.Body)
                {
                    Add(statement, null, 0);
                }
            }
        }

        /// <summary>
        /// Adds the cards depth-first, so a body's blocks follow their holder in order and are
        /// indented 16 units per level of nesting.
        /// </summary>
        private void Add(Statement statement, Node parent, int depth)
        {
            var line = new WrapPanel();
            foreach (ItemDescriptor item in statement.Descriptor)
            {
                line.Children.Add(Render(item));
            }

            // A Label draws its border and background, so the selected and highlighted cards show.
            var card = new Label
            {
                Padding = new Thickness(2),
                Content = line,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(statement == selected ? 3 : 1),
                Margin = new Thickness(depth * 16, 2, 2, 2),
                Background = Brushes.White,
            };
            // Preview fires before the card's inputs handle the click, so clicking into an input
            // also selects its block.
            card.PreviewMouseLeftButtonDown += (s, e) => Select(statement);
            cards.Children.Add(card);
            editors[statement] = card;
            if (parent != null)
            {
                parents[statement] = parent;
            }

            if (statement is ExpressionStatement holder && holder.Expression != null)
            {
                // The running stimulus is announced as the expression, not its
                // ExpressionStatement, so the expression is mapped to the same card for
                // FindEditorFor to highlight.
                editors[holder.Expression] = card;
                parents[holder.Expression] = statement;
            }

            foreach (Statement child in (statement as IBodyStatement)?.Body.Body ?? Enumerable.Empty<Statement>())
            {
                Add(child, statement, depth + 1);
            }
        }

        private void Select(Statement statement)
        {
            if (selected == statement)
            {
                return;
            }

            if (selected != null && FindEditorFor(selected) is Control old)
            {
                old.BorderThickness = new Thickness(1);
            }

            selected = statement;
            // The clicked statement has a card from the latest Rebuild, so its editor is found
            // here.
            FindEditorFor(statement).BorderThickness = new Thickness(3);
        }

        /// <summary>The control of one card item: text, an input, or a section of rows of cells.</summary>
        private UIElement Render(ItemDescriptor item)
        {
            // The cases are tried in order, and BooleanInputDescriptor must come before
            // InputDescriptor, which it derives from; otherwise an on/off input would show as a
            // text box.
            switch (item)
            {
                case SectionDescriptor section:
                    var body = new StackPanel { Margin = new Thickness(2) };
                    // The section's Color string is parsed by BrushConverter, so it may be a
                    // colour name or a hex value.
                    body.Children.Add(new TextBlock { Text = section.Title, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Background = (Brush)new BrushConverter().ConvertFromString(section.Color), Padding = new Thickness(4, 0, 4, 0) });
                    foreach (SectionRow row in section.Rows)
                    {
                        var rowPanel = new WrapPanel();
                        foreach (ItemDescriptor cell in row)
                        {
                            rowPanel.Children.Add(Render(cell));
                        }

                        body.Children.Add(rowPanel);
                    }

                    return new Border { Child = body, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(2) };
                case SectionCell cell:
                    var cellPanel = new StackPanel { Orientation = Orientation.Horizontal, MinWidth = cell.MinWidth };
                    foreach (ItemDescriptor part in cell.Items)
                    {
                        cellPanel.Children.Add(Render(part));
                    }

                    return cellPanel;
                case PpiTimelineDescriptor timeline:
                    var labels = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
                    foreach (string name in new[] { nameof(timeline.PpLabel), nameof(timeline.IpiLabel), nameof(timeline.PLabel) })
                    {
                        var label = new TextBlock { Margin = new Thickness(4, 0, 4, 0) };
                        // Each label is bound by property name, so it refreshes whenever the
                        // timeline raises PropertyChanged for that name.
                        label.SetBinding(TextBlock.TextProperty, new Binding(name) { Source = timeline });
                        labels.Children.Add(label);
                    }

                    return labels;
                case BooleanInputDescriptor toggle:
                    var box = new CheckBox { IsChecked = (bool)toggle.Value, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2) };
                    box.Click += (s, e) =>
                    {
                        // Setting Value writes the block's property and raises PropertyChanged for
                        // Value, which updates the IsEnabled bindings of the inputs that EnableBy
                        // ties to this toggle.
                        toggle.Value = box.IsChecked == true;
                        IsModified = true;
                    };
                    return box;
                case InputDescriptor input:
                    var text = new TextBox { Text = Convert.ToString(input.Value), MinWidth = input is TextInputDescriptor ? 120 : 44, Margin = new Thickness(2) };
                    // An edit is committed on losing focus or on Enter; when both happen, the
                    // second call finds the text already equal to the value and does nothing.
                    text.LostFocus += (s, e) => Commit(input, text);
                    text.KeyDown += (s, e) =>
                    {
                        if (e.Key == Key.Enter)
                        {
                            Commit(input, text);
                        }
                    };
                    EnableBy(text, (input as NumberInputDescriptor)?.EnabledBy);
                    return text;
                default:
                    // A TextItemDescriptor's Value is its Text, so fixed words show as they are.
                    var words = new TextBlock { Text = Convert.ToString(item.Value), Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
                    EnableBy(words, (item as TextItemDescriptor)?.EnabledBy);
                    return words;
            }
        }

        private static void EnableBy(UIElement element, BooleanInputDescriptor toggle)
        {
            if (toggle != null)
            {
                // The element is enabled only while the toggle's value is true and follows it as
                // the toggle changes.
                BindingOperations.SetBinding(element, IsEnabledProperty, new Binding(nameof(toggle.Value)) { Source = toggle });
            }
        }

        /// <summary>Writes the typed text to the block, or puts the block's value back when the input refuses it.</summary>
        private void Commit(InputDescriptor input, TextBox text)
        {
            string value = Convert.ToString(input.Value);
            // Unchanged text writes nothing and leaves IsModified as it was.
            if (text.Text == value)
            {
                return;
            }

            try
            {
                input.Value = text.Text;
                // Clears the red border and message left by an earlier refused value.
                text.ClearValue(BorderBrushProperty);
                text.ToolTip = null;
                IsModified = true;
            }
            catch (FormatException ex)
            {
                text.Text = value;
                text.BorderBrush = Brushes.Red;
                text.ToolTip = ex.Message;
            }
        }
    }
}
