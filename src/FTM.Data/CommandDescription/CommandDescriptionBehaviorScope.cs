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
        OptOutChangeTracking = 0x20,
        OptOutSaveChangesApi = 0x40,
        OptOutUpdateDatabaseApi = 0x80,
        OptOutObjManagerIncludes = 0x100,
        OptOutIncludesTransactions = 0x200,
        NoHistory = 0x400,
        NoNotify = 0x800,
        NoLogging = 0x1000,
        NoCommandPropagation = 0x2000,
        NoMyFamilyAutoSave = 0x4000,
        NoAudit = 0x8000,
        // what an import merges into the records the tree holds, rather than adding them (see PM3toFtmMerge)
        MergeSimilarPeople = 0x10000,
        MergeSimilarRelsAndFacts = 0x20000,
        MergeSimilarReferencedItems = 0x40000,
        SuppressFactReferences = 0x80000,
        // hints for the queries of a large import (a sync download)
        IgnoreAncestorKeysInCustomKeys = 0x100000,
        NoKeyCheck = 0x200000,
        IndexOrderOLDCompatability = 0x400000,
        VeryLargeResultHint = 0x800000,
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

namespace FTM.Data.CommandDescription
{
    /// <summary>The title the changes made while a scope is open are described by ("Add person John Smith").</summary>
    public static class DefaultCommandOwnerTitleScope
    {
        [ThreadStatic] private static string _current;

        /// <summary>The title of the innermost open scope, or null.</summary>
        public static string Current => _current;

        public static IDisposable OpenPersonScope(string givenName, string familyName, string suffix) =>
            Open("Add person " + string.Join(" ", new[] { givenName, familyName, suffix }).Trim());

        public static IDisposable OpenCitationScope(Commands.CitationData citation) => Open("Add citation " + citation.Location);

        public static IDisposable OpenRepositoryScope(string name) => Open("Add repository " + name);

        public static IDisposable OpenMasterSourceScope(string title) => Open("Add source " + title);

        public static IDisposable OpenMediaScope(string name) => Open("Add media " + name);

        private static IDisposable Open(string title) => new Scope(title);

        private sealed class Scope : IDisposable
        {
            private readonly string _previous = _current;

            public Scope(string title)
            {
                _current = title;
            }

            public void Dispose() => _current = _previous;
        }
    }
}
