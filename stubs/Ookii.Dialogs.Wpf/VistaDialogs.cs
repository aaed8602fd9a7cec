// Replacement for Ookii.Dialogs.Wpf's Vista file and folder dialogs, over the WPF and Windows Forms dialogs.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog
    {
        public string Filter { get; set; }

        public string Title { get; set; }

        public bool Multiselect { get; set; }

        public string FileName { get; set; }

        public bool? ShowDialog()
        {
            return ShowDialog(null);
        }

        public bool? ShowDialog(Window owner)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Filter,
                Title = Title,
                Multiselect = Multiselect,
                FileName = FileName
            };
            bool? result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (result == true)
            {
                FileName = dialog.FileName;
            }
            return result;
        }
    }

    public class VistaFolderBrowserDialog
    {
        /// <summary>
        /// The folder picker is available wherever Windows Forms is.
        /// </summary>
        public static bool IsVistaFolderDialogSupported => true;

        public string SelectedPath { get; set; }

        /// <summary>
        /// This stub always shows the Windows Forms folder tree, while the library shows the
        /// Vista-style folder picker where the system supports it and falls back to this tree
        /// otherwise.
        /// </summary>
        public bool? ShowDialog()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = SelectedPath ?? string.Empty })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
