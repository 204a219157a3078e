using System;
using System.Windows.Forms;

namespace SyvoTix
{
    // Folder choice through the system folder dialog.
    internal static class FolderPicker
    {
        private class Owner : IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        // The chosen folder, or null when cancelled.
        public static string Show(IntPtr owner, string prompt, string initialDir)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog { Description = prompt, SelectedPath = initialDir ?? "", ShowNewFolderButton = true })
                return d.ShowDialog(new Owner { Handle = owner }) == DialogResult.OK ? d.SelectedPath : null;
        }
    }
}
