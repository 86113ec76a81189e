using System;

namespace MyFamily.Shared.Interfaces
{
    /// <summary>A stored date: a date, a range of dates, or text.</summary>
    public interface IDate : IFormattableEx
    {
        int? Year { get; }
        int? Month { get; }
        int? Day { get; }
        DateModifier Modifier { get; }
    }

    /// <summary>A value written in the way a format provider says.</summary>
    public interface IFormattableEx
    {
        string ToString(IFormatProvider formatProvider);
    }

    public enum NoteType
    {
        PersonNote = 0,
        UserNote = PersonNote,
        ResearchNote = 1,
        Source = 2,
        Name = 3,
    }
}
