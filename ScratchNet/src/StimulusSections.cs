/*
 * Builds the grouped Prepulse, Pulse and IPI card sections that the card descriptors assemble.
 * Stimulus is called once per stimulus section, with its own title, color and prefix, so one
 * layout serves both. Each section is a SectionDescriptor whose rows hold SectionCell groups of
 * labels and inputs. Find walks a finished section to fetch a number input by property name, for
 * example to feed a timeline.
 */
namespace ScratchNet
{
    using System.Collections.Generic;

    // Shared layout helpers for the grouped Prepulse / Pulse / IPI card
    // descriptors: every section is a header stripe over a white body built
    // from wrapping rows of labelled input cells (SectionDescriptor /
    // SectionCell), and the Prepulse / Pulse sections are factored into one
    // parameterised version.
    internal static class StimulusSections
    {
        public const string ColorPrepulse = "#5B8FC4";
        public const string ColorIpi = "#8A8F98";
        public const string ColorPulse = "#2F5F91";

        // Column widths: each cell occupies at least its column width, so rows
        // line up when the card is wide and simply wrap when it is narrow
        // (see SectionCell).
        public const double Col1 = 118.0;
        public const double Col2 = 122.0;
        public const double Col3 = 132.0;

        /// <summary>
        /// Centers a label vertically; passing a toggle as enabledBy ties the label to that toggle,
        /// the same way its paired input is tied.
        /// </summary>
        private static TextItemDescriptor T(object src, string text, BooleanInputDescriptor enabledBy = null)
        {
            return new TextItemDescriptor(src, text) { VerticalAlignment = VerticalAlignmentEnum.Center, EnabledBy = enabledBy };
        }

        /// <summary>
        /// Only bundles its items into one cell so a label, box and unit stay together when the row
        /// wraps.
        /// </summary>
        private static SectionCell C(object src, double width, params ItemDescriptor[] items)
        {
            return new SectionCell(src, width, items);
        }

        // The number input bound to the given property inside a section, or
        // null when the section has none.
        public static NumberInputDescriptor Find(SectionDescriptor sec, string propertyName)
        {
            // Looks only one level into cells: a bare item in a row is checked directly, and a
            // cell's own items are checked, but cells nested inside cells are not. The first match
            // wins, so a duplicate property name later in the section is never returned.
            foreach (var row in sec.Rows)
            {
                foreach (ItemDescriptor item in row)
                {
                    var cell = item as SectionCell;
                    var items = cell != null ? cell.Items : new List<ItemDescriptor> { item };
                    foreach (ItemDescriptor i in items)
                        if (i is NumberInputDescriptor n && n.Name == propertyName) return n;
                }
            }
            return null;
        }

        /// <summary>
        /// One Stimulus section (prepulse or pulse): a header stripe over a body
        /// of wrapping cell rows -- duration + the direct stimuli, the white
        /// noise pairing, then the Sound pairing.
        /// prefix scopes the per-section property names.
        /// </summary>
        public static SectionDescriptor Stimulus(object src, string title, string color, string prefix, string durationProperty, bool wnAllowZero)
        {
            var sec = new SectionDescriptor(src, title, color);

            // Rows are shown in the order AddRow is called: direct stimuli, then white noise, then
            // sound.
            var direct = sec.AddRow();
            // The duration property is passed in whole rather than built from prefix; its pattern
            // accepts whole numbers 4 to 1000 without leading zeros.
            direct.Add(C(src, Col1,
                T(src, "Duration: "),
                new NumberInputDescriptor(src, durationProperty, 4, 1000, 1, "^([4-9]|[1-9][0-9]|[1-9][0-9]{1,2}|1000)$"),
                T(src, " ms")));
            // Property names are prefix plus a fixed suffix, so a prefix of "Pre" yields
            // "PreLight", "PreAirPuff" and "PreOut1", which keeps the two stimulus sections apart.
            direct.Add(C(src, Col2, T(src, "Light: "), new BooleanInputDescriptor(src, prefix + "Light")));
            direct.Add(C(src, Col3, T(src, "Air Puff: "), new BooleanInputDescriptor(src, prefix + "AirPuff")));
            // A width of 0 puts no floor on this last cell, so it takes only the room its items
            // need.
            direct.Add(C(src, 0, T(src, "Aux (Out1): "), new BooleanInputDescriptor(src, prefix + "Out1")));

            var wn = sec.AddRow();
            var wnOn = new BooleanInputDescriptor(src, prefix + "WhiteNoise");
            wn.Add(C(src, Col1, T(src, "White Noise: "), wnOn));
            // With wnAllowZero the amplitude pattern also accepts a lone "0" and the box may be
            // left empty; the third cell explains what 0 dB means.
            if (wnAllowZero)
            {
                // The label, input and unit all take wnOn as EnabledBy, so the whole amplitude
                // cell follows the white noise toggle.
                wn.Add(C(src, Col2, T(src, "Amplitude: ", wnOn), new NumberInputDescriptor(src, prefix + "WNAmplitude", 62, 120, 1, "^([6][2-9]|[7-9][0-9]|1[0-1][0-9]|120|0)$", allowEmpty: true) { EnabledBy = wnOn }, T(src, " dB", wnOn)));
                wn.Add(C(src, Col3, T(src, "(0 dB = GPIAS)", wnOn)));
            }
            else
            {
                wn.Add(C(src, Col2, T(src, "Amplitude: ", wnOn), new NumberInputDescriptor(src, prefix + "WNAmplitude", 62, 120, 1, "^([6][2-9]|[7-9][0-9]|1[0-1][0-9]|120)$") { EnabledBy = wnOn }, T(src, " dB", wnOn)));
            }

            var sound = sec.AddRow();
            var soundOn = new BooleanInputDescriptor(src, prefix + "Sound");
            sound.Add(C(src, Col1, T(src, "Sound: "), soundOn));
            sound.Add(C(src, Col2, T(src, "Amplitude: ", soundOn), new NumberInputDescriptor(src, prefix + "SoundAmplitude", 62, 120, 1, "^([6][2-9]|[7-9][0-9]|1[0-1][0-9]|120)$") { EnabledBy = soundOn }, T(src, " dB", soundOn)));
            // The pattern only accepts strings ending in "00", so frequencies come in steps of 100
            // Hz up to 18000.
            sound.Add(C(src, Col3, T(src, "Frequency: ", soundOn), new NumberInputDescriptor(src, prefix + "SoundFrequency", 100, 18000, 100, "^([0-9]{1,2}|1[0-7][0-9]|180)00$") { EnabledBy = soundOn }, T(src, " Hz", soundOn)));
            return sec;
        }

        public static SectionDescriptor Ipi(object src)
        {
            var ipi = new SectionDescriptor(src, "IPI", ColorIpi);
            var row = ipi.AddRow();
            // Min and Max share the pattern for 6 to 2000 ms, and nothing here keeps Min at or
            // below Max; the timeline treats a smaller Max as equal to Min.
            row.Add(C(src, Col1, T(src, "Min: "), new NumberInputDescriptor(src, "IntervalMin", 6, 2000, 1, "^([6-9]|[1-9][0-9]|[1-9][0-9]{1,2}|[1][0-9]{3}|2000)$"), T(src, " ms")));
            row.Add(C(src, Col2, T(src, "Max: "), new NumberInputDescriptor(src, "IntervalMax", 6, 2000, 1, "^([6-9]|[1-9][0-9]|[1-9][0-9]{1,2}|[1][0-9]{3}|2000)$"), T(src, " ms")));
            return ipi;
        }
    }
}
