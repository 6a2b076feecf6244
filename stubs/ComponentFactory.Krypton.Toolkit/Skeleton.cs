// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace ComponentFactory.Krypton.Toolkit
{
    public static class KryptonMessageBox
    {
        public static System.Windows.Forms.DialogResult Show(string text, string caption,
            System.Windows.Forms.MessageBoxButtons buttons, System.Windows.Forms.MessageBoxIcon icon) => throw null;
    }
}
