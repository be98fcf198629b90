/*
 * Defines one group of items that stay on one line, with a minimum width. A minimum width of 0
 * puts no floor on its width.
 */
namespace ScratchNet
{
    using System.Collections.Generic;

    /// <summary>
    /// A labelled data cell inside a section body row: the items never break
    /// across lines (e.g. "Min:", numeric box, "ms") and the cell is at least
    /// MinWidth wide, so next to siblings columns line up when there is
    /// horizontal room.
    /// </summary>
    public class SectionCell : ItemDescriptor
    {
        public SectionCell(object source, double minWidth, params ItemDescriptor[] items)
        {
            Source = source;
            MinWidth = minWidth;
            // The items are copied into a new list, so the cell owns its own list.
            Items = new List<ItemDescriptor>(items);
        }

        public double MinWidth { get; }

        public List<ItemDescriptor> Items { get; }
    }
}
