// Stand-in for ComponentFactory's Krypton Toolkit (not available): its message box, handed on to
// the Windows Forms one.
using System.Windows.Forms;

namespace ComponentFactory.Krypton.Toolkit
{
    public static class KryptonMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
