using System;

namespace FTM.Data.CommandDescription
{
    /// <summary>How the data layer treats the changes made while a scope is open.</summary>
    [Flags]
    public enum CommandDescriptionBehavior
    {
        None = 0,
        DisableConstraints = 0x01,
        WriteNotesTable = 0x02,
        WriteFilesTable = 0x04,
        WriteSourcesTable = 0x08,
        LowerTransactionLevel = 0x10,
    }

    /// <summary>Sets the behaviours for the code run on this thread until the scope is disposed.</summary>
    public sealed class CommandDescriptionBehaviorScope : IDisposable
    {
        [ThreadStatic] private static CommandDescriptionBehavior _current;
        private readonly CommandDescriptionBehavior _previous;

        public CommandDescriptionBehaviorScope(CommandDescriptionBehavior behavior)
        {
            _previous = _current;
            _current = behavior;
        }

        /// <summary>The behaviours of the innermost open scope.</summary>
        public static CommandDescriptionBehavior Current => _current;

        public void Dispose() => _current = _previous;
    }
}
