/*
 * The card items that the script blocks describe themselves with: fixed text, number and on/off
 * inputs bound by name to a property of the block, and the lists that hold them. An input reads
 * and writes its block's property, so a change made through the card lands in the block that the
 * engine later runs.
 */
namespace ScratchNet
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Reflection;
    using System.Text.RegularExpressions;

    public enum VerticalAlignmentEnum
    {
        Top,
        Center,
        Bottom,
    }

    public class ItemDescriptor : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public object Source { get; set; }

        public virtual object Value
        {
            get { return null; }
            set { }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class TextItemDescriptor : ItemDescriptor
    {
        public TextItemDescriptor(object source, string text, bool mandatory = false)
        {
            Source = source;
            Text = text;
            Mandatory = mandatory;
        }

        public string Text { get; }

        public bool Mandatory { get; }

        public VerticalAlignmentEnum VerticalAlignment { get; set; } = VerticalAlignmentEnum.Top;

        public BooleanInputDescriptor EnabledBy { get; set; }

        public override object Value
        {
            get { return Text; }
        }
    }

    /// <summary>
    /// An input bound to the property Name of Source.
    /// </summary>
    public abstract class InputDescriptor : ItemDescriptor
    {
        protected InputDescriptor(object source, string name)
        {
            Source = source;
            Name = name;
        }

        public string Name { get; }

        protected PropertyInfo Property
        {
            get { return Source.GetType().GetProperty(Name); }
        }

        public override object Value
        {
            get { return Property.GetValue(Source); }
            set
            {
                Property.SetValue(Source, Convert(value));
                OnPropertyChanged(nameof(Value));
            }
        }

        protected abstract object Convert(object value);
    }

    public class NumberInputDescriptor : InputDescriptor
    {
        public NumberInputDescriptor(object source, string name, double min, double max, double step, string regex, bool allowEmpty = false)
            : base(source, name)
        {
            Min = min;
            Max = max;
            Step = step;
            Regex = regex;
            AllowEmpty = allowEmpty;
        }

        public double Min { get; }

        public double Max { get; }

        public double Step { get; }

        public string Regex { get; }

        public bool AllowEmpty { get; }

        public BooleanInputDescriptor EnabledBy { get; set; }

        /// <summary>
        /// Text that fails the pattern, or is empty where that is not allowed, is refused and the
        /// block keeps its value.
        /// </summary>
        protected override object Convert(object value)
        {
            string text = System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            bool valid = text.Length == 0 ? AllowEmpty : Regex == null || System.Text.RegularExpressions.Regex.IsMatch(text, Regex);
            if (!valid)
            {
                throw new FormatException($"'{text}' is not a valid value for {Name} ({Min} to {Max}, step {Step})");
            }

            Type type = Property.PropertyType;
            if (type == typeof(string))
            {
                return text;
            }

            return text.Length == 0 ? Activator.CreateInstance(type) : System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A free text input, such as a step name or a comment.</summary>
    public class TextInputDescriptor : InputDescriptor
    {
        public TextInputDescriptor(object source, string name)
            : base(source, name)
        {
        }

        protected override object Convert(object value)
        {
            return System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    public class BooleanInputDescriptor : InputDescriptor
    {
        public BooleanInputDescriptor(object source, string name)
            : base(source, name)
        {
        }

        protected override object Convert(object value)
        {
            return System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
    }

    public class Descriptor : List<ItemDescriptor>
    {
    }

    /// <summary>
    /// The body that a block wraps; the blocks here have none.
    /// </summary>
    public class BlockDescriptor : List<ItemDescriptor>
    {
    }
}
