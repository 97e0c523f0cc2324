/*
 * Builds a folder tree for choosing the log files directory, and moves or copies files between
 * folders. Each FolderViewModel lists its subdirectories when constructed and recurses, so the
 * whole tree under the path is loaded at once. SelectFolderCommand hands a chosen path to the
 * shared LogFiles instance. The static MoveFiles asks the user how to handle name clashes and file
 * errors, one file at a time.
 */
using SimFlightPath.Model;
using SimFlightPath.View;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using File = System.IO.File;

namespace SimFlightPath.ViewModel
{
    /// <summary>
    /// Represent a Folder view model
    /// </summary>
    /// <seealso cref="ObservableObject" />
    public class FolderViewModel : ObservableObject
    {
        public string Name { get; private set; }
        public string FullPath { get; private set; }
        public IList<FolderViewModel> SubFolders { get; private set; }

        public RelayCommand SelectFolderCommand { get; set; }

        /// <summary>
        /// With no path the LogFilesPath setting is used. Directory.GetDirectories throws if the
        /// path is missing or unreadable, and that exception reaches the caller.
        /// </summary>
        public FolderViewModel(string path = null)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Properties.Settings.Default.LogFilesPath;
            }
            FullPath = path;
            // For a root such as "C:\", Path.GetFileName returns an empty name.
            Name = Path.GetFileName(path);
            SubFolders = new List<FolderViewModel>();

            var directories = Directory.GetDirectories(path);
            foreach (var directory in directories)
            {
                SubFolders.Add(new FolderViewModel(directory));
            }

            SelectFolderCommand = new RelayCommand(SelectFolder);
        }

        /// <summary>
        /// Shows a wait cursor while the new FilesPath is applied; a parameter that is not a string
        /// changes nothing.
        /// </summary>
        void SelectFolder(object parameter)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            if (parameter is string path)
            {
                LogFiles.Instance.FilesPath = path;
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// The destination keeps each source's file name. YesToAll and NoToAll are remembered for
        /// the rest of the batch, and Cancel stops it, leaving files already copied or moved in
        /// place.
        /// </summary>
        public static void MoveFiles(String[] sourceFileNames, String destPath, bool copy)
        {
            var overwriteAll = false;
            var ignoreAll = false;
            foreach (var sourceFileName in sourceFileNames)
            {
                var destFileName = Path.Combine(destPath, Path.GetFileName(sourceFileName));
                if (File.Exists(destFileName))
                {
                    // Only files that already exist at the destination reach these checks; NoToAll
                    // is tested before YesToAll.
                    if (ignoreAll) continue;
                    if (!overwriteAll)
                    {
                        switch (FileOverwriteDialog.Show("The file " + Path.GetFileName(sourceFileName) + " already exists in the destination folder.\n\nOverwrite it?"))
                        {
                            case FileOverwriteDialogResult.Yes:
                                break;
                            case FileOverwriteDialogResult.No:
                                continue;
                            case FileOverwriteDialogResult.YesToAll:
                                overwriteAll = true;
                                break;
                            case FileOverwriteDialogResult.NoToAll:
                                ignoreAll = true;
                                continue;
                            case FileOverwriteDialogResult.Cancel:
                                return;
                        }
                    }
                }
                var stop = false;
                // An IOException or a refused access lets the user retry the same file, skip it
                // with Ignore, or end the batch with Abort.
                while (!stop)
                {
                    try
                    {
                        if (copy)
                        {
                            // Overwrite is passed as true because a clash has already been
                            // confirmed or no file existed.
                            File.Copy(sourceFileName, destFileName, true);
                        }
                        else
                        {
                            File.Move(sourceFileName, destFileName, true);
                        }
                        stop = true;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        var result = System.Windows.Forms.MessageBox.Show("Error while " + (copy ? "copying" : "moving") + " the file " + Path.GetFileName(sourceFileName) + ":\n" + e.Message, "File operation error", System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore);
                        if (result == System.Windows.Forms.DialogResult.Abort)
                        {
                            return;
                        }
                        if (result == System.Windows.Forms.DialogResult.Ignore)
                        {
                            stop = true;
                        }
                    }
                }
            }
        }
    }
}
