using System.Windows.Forms;

namespace FTM.Shared.Controls
{
    /// <summary>The window that shows an operation's progress.</summary>
    public class ProgressDialog : Form
    {
    }
}
