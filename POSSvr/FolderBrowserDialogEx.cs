using System;
using System.Windows.Forms;

namespace POSSvr
{
    /// <summary>
    /// The folder dialog of the configuration window, over WinForms' FolderBrowserDialog.
    /// ShowEditBox and ShowFullPathInEditBox ask the Windows shell for its path box; WinForms'
    /// dialog shows the folder tree only.
    /// </summary>
    public class FolderBrowserDialogEx
    {
        public string Description { get; set; } = "";
        public bool ShowNewFolderButton { get; set; } = true;
        public bool ShowEditBox { get; set; }
        public bool ShowFullPathInEditBox { get; set; }
        public string SelectedPath { get; set; } = "";
        public Environment.SpecialFolder RootFolder { get; set; } = Environment.SpecialFolder.Desktop;

        public DialogResult ShowDialog()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = Description;
                dialog.ShowNewFolderButton = ShowNewFolderButton;
                dialog.RootFolder = RootFolder;
                dialog.SelectedPath = SelectedPath;
                DialogResult result = dialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    SelectedPath = dialog.SelectedPath;
                }
                return result;
            }
        }
    }
}
