using System;
using System.Windows.Forms;

namespace FTM.Shared
{
    /// <summary>Event data that carries one value.</summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public static class EventHandlerExtensions
    {
        /// <summary>Raises the event, if anything handles it.</summary>
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args) => handler?.Invoke(sender, args);
    }

    /// <summary>Progress of a processing step: its text, position, maximum and bar style.</summary>
    public class ProcessEventArgs : EventArgs
    {
        public ProcessEventArgs(string text)
            : this(text, -1, 100, ProgressBarStyle.Blocks)
        {
        }

        public ProcessEventArgs(string text, int value, int maximum, ProgressBarStyle style)
        {
            Text = text;
            Value = value;
            Maximum = maximum;
            Style = style;
        }

        public string Text { get; }
        public int Value { get; }
        public int Maximum { get; }
        public ProgressBarStyle Style { get; }
    }
}
