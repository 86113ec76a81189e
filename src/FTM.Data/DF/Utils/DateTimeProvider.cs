using System;

namespace FTM.Data.DF.Utils
{
    /// <summary>The time the tree's records are stamped with: the clock's, or a time set for a while (a sync import).</summary>
    public class DateTimeProvider
    {
        private DateTime? _custom;

        public static DateTimeProvider Instance { get; } = new DateTimeProvider();

        public DateTime UtcNow => _custom ?? DateTime.UtcNow;

        public void SetCustomCurrentDateTime(DateTime dateTime) => _custom = dateTime;

        public void ResetCustomCurrentDateTime() => _custom = null;
    }
}
