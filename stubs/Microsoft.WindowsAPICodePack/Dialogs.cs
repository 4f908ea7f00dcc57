// Stand-in for the Windows API Code Pack's common file dialogs (not served by any package
// registry here): only the members the configurator calls, handing on to the Windows Forms
// folder and open-file dialogs.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Shows a Windows Forms folder browser when IsFolderPicker is set, or else an open-file dialog
    /// built from Filters. It reports Ok with the chosen path in FileName, or Cancel; None is never
    /// returned here.
    /// </summary>
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public abstract class CommonFileDialog
    {
        /// <summary>
        /// The common dialogs came with Windows Vista (NT 6.0).
        /// </summary>
        public static bool IsPlatformSupported => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
    }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }

        public string DisplayName { get; }

        public string ExtensionList { get; }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public bool EnsureFileExists { get; set; }

        public bool Multiselect { get; set; }

        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return CommonFileDialogResult.Cancel;

                    FileName = dialog.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }

            using (var dialog = new OpenFileDialog
            {
                CheckFileExists = EnsureFileExists,
                Multiselect = Multiselect,
                Filter = string.Join("|", Filters.Select(f => f.DisplayName + "|" + f.ExtensionList))
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;

                FileName = dialog.FileName;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
