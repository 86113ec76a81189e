// Stand-in for the desktop program's command manager, the undo history of an open tree, which a command-line
// program has none of: CommandManager.Current is null, so nothing is recorded as a command (a sync import makes a
// CommandSyncImport only when there is a command manager).
namespace FTM.Data.Commands
{
    public class CommandManager
    {
        public static CommandManager Current => null;
    }

    /// <summary>The changes of a sync import as one command of the undo history.</summary>
    public class CommandSyncImport : System.IDisposable
    {
        public void Cancel()
        {
        }

        public void Dispose()
        {
        }
    }
}
