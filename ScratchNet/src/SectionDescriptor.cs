/*
 * Defines a titled, colored section of a card and its row type. AddRow appends an empty row and
 * hands it back for the caller to fill, so rows appear in the order they were added.
 */
namespace ScratchNet
{
    using System.Collections.Generic;

    /// <summary>
    /// A titled, color-accented group of a script card: a header stripe in
    /// the section color, over a white body made of wrapping rows
    /// (SectionRow) of labelled input cells (SectionCell).
    /// </summary>
    public class SectionDescriptor : ItemDescriptor
    {
        public SectionDescriptor(object source, string title, string color)
        {
            // Source, Title and Color are set once here; Color is a hex string such as "#5B8FC4".
            Source = source;
            Title = title;
            Color = color;
        }

        public string Title { get; }

        public string Color { get; }

        /// <summary>
        /// The list can't be replaced but can be changed; AddRow is the usual way in.
        /// </summary>
        public List<SectionRow> Rows { get; } = new List<SectionRow>();

        public SectionRow AddRow()
        {
            var row = new SectionRow();
            Rows.Add(row);
            return row;
        }
    }

    /// <summary>
    /// One row of a section body: cells laid out left to right, wrapping onto
    /// further rows when the card is narrower than the combined cell widths.
    /// </summary>
    public class SectionRow : List<ItemDescriptor> { }
}
