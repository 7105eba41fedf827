// Stand-in for AutoCAD's file dialog, shown as Windows Forms' OpenFileDialog.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags { DoNotTransferRemoteFiles = 1, FileMustExist = 2 }

        readonly System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            dialog.Title = title;
            dialog.InitialDirectory = defaultName;
            dialog.Filter = string.Format("{0} (*.{1})|*.{1}", dialogName, extension);
            // Only FileMustExist takes effect in this stub, and DoNotTransferRemoteFiles, which in
            // AutoCAD keeps remote files from being downloaded, is ignored.
            dialog.CheckFileExists = (flags & OpenFileDialogFlags.FileMustExist) != 0;
        }

        public string Filename { get { return dialog.FileName; } }

        public DialogResult ShowDialog() { return dialog.ShowDialog(); }
    }
}
