/*
 * Bindable wrapper around a directory model. Setting Path validates the value: an empty value is
 * stored as is, while a missing or unwritable folder shows a message and stores null. A folder is
 * tested by creating and writing a temporary file in it. The select command opens a folder picker
 * and sends its result through the same setter. The delete command stores an empty path.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Forms;
using Gartenia.Tools.TachoSync.Models;
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using System;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class PathViewModel : NotifyableBase
    {
        private readonly DelegateCommand selectPathCommand;
        private readonly DelegateCommand deletePathCommand;

        internal Models.Directory Model { get; }

        /// <summary>
        /// The setter leaves this true after an empty or rejected path and false after a folder is
        /// accepted.
        /// </summary>
        internal bool IsValidated { get; set; }

        public string Path
        {
            get { return Model.Path; }
            set
            {
                // An empty value clears the path without touching the file system.
                if (string.IsNullOrEmpty(value))
                {
                    Model.Path = value;
                    IsValidated = true;
                }
                else
                {
                    if (!System.IO.Directory.Exists(value))
                    {
                        CustomMessageBoxView.Show(Resources.MessageBoxTextInvalidPath, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
                        Model.Path = null;

                        IsValidated = true;
                    }
                    else
                    {
                        try
                        {
                            // Creating a randomly named file with buffer size 1 and DeleteOnClose,
                            // then writing one byte, proves the folder is writable without leaving
                            // the file behind.
                            using (FileStream fs = File.Create(System.IO.Path.Combine(value, System.IO.Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                            {
                                fs.Write(new byte[1], 0, 1);
                            }

                            Model.Path = value;
                            IsValidated = false;
                        }
                        catch
                        {
                            CustomMessageBoxView.Show(Resources.MessageBoxTextInaccessiblePath, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
                            Model.Path = null;

                            IsValidated = true;
                        }
                    }
                }
                // The delete command's enablement depends on Path, so it must be re-queried after
                // every change, including rejections.
                deletePathCommand.RaiseCanExecuteChanged();
                NotifyPropertyChanged();
            }
        }

        public ICommand SelectPathCommand => selectPathCommand;

        public ICommand DeletePathCommand => deletePathCommand;

        /// <summary>
        /// canRemoveEmptyPath lets the owner enable deletion even when the path is already empty;
        /// when it is null, an empty path cannot be deleted.
        /// </summary>
        internal PathViewModel(Models.Directory model, Func<bool> canRemoveEmptyPath = null)
        {
            // A null model is replaced with a directory model holding a null path, so Path is
            // always backed by an object.
            Model = model ?? new Models.Directory(null);

            selectPathCommand = new DelegateCommand(o =>
            {
                OpenPathSelection();
            });

            deletePathCommand = new DelegateCommand(o =>
            {
                Path = string.Empty;
            }, o => !string.IsNullOrWhiteSpace(Path) || (canRemoveEmptyPath?.Invoke() ?? false) );
        }

        #region helper methods

        private void OpenPathSelection()
        {
            string path;

            // Uses the Windows API Code Pack folder picker where supported, and otherwise the
            // Windows Forms folder browser.
            if (CommonFileDialog.IsPlatformSupported)
            {
                var browseDirDialog = new CommonOpenFileDialog();
                browseDirDialog.IsFolderPicker = true;

                // Cancelling either dialog returns without changing Path.
                if (browseDirDialog.ShowDialog() != CommonFileDialogResult.Ok)
                    return;

                path = browseDirDialog.FileName;
            }
            else
            {
                using (var folderBrowserDialog = new FolderBrowserDialog())
                {
                    if (folderBrowserDialog.ShowDialog() != DialogResult.OK)
                        return;

                    path = folderBrowserDialog.SelectedPath;
                }
            }

            // Going through the setter runs the same existence and write checks as typed input.
            Path = path;
        }

        #endregion
    }
}
