using System.Windows.Forms;

namespace vs.com.galretro.pam.nivs.ui
{
    /// <summary>
    /// The window CapLoop closes after it has been open 25 seconds.
    /// </summary>
    public class SnapshotForm : Form
    {
    }
}
