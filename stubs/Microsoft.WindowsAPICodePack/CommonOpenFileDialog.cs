// Stand-in of the Windows shell's open dialog (not to be had here): typed at the console. It
// prints the title and reads paths from standard input, one a line, until an empty line or the
// end of input; none read is Cancel.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        private readonly List<string> mFileNames = new List<string>();

        public string Title { get; set; }
        /// <summary>
        /// InitialDirectory is never read here; the Code Pack dialog opens in it, while typed
        /// relative paths here resolve against the working directory.
        /// </summary>
        public string InitialDirectory { get; set; }
        public string DefaultExtension { get; set; }
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public bool EnsureValidNames { get; set; }
        /// <summary>
        /// AddToMostRecentlyUsedList does nothing here; in the Code Pack it adds the chosen item to
        /// the recent list.
        /// </summary>
        public bool AddToMostRecentlyUsedList { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public bool ShowPlacesList { get; set; }

        public string FileName
        {
            get { return mFileNames[0]; }
        }

        public IEnumerable<string> FileNames
        {
            get { return mFileNames; }
        }

        public CommonFileDialogResult ShowDialog()
        {
            mFileNames.Clear();
            Console.WriteLine(Title + (Multiselect ? " (one path a line, an empty line ends)" : " (a path, an empty line cancels)"));
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                var path = Path.GetFullPath(line.Trim());
                if (!IsFolderPicker && !string.IsNullOrEmpty(DefaultExtension) && !Path.HasExtension(path))
                {
                    path += "." + DefaultExtension;
                }

                var exists = IsFolderPicker ? Directory.Exists(path) : File.Exists(path);
                var pathExists = IsFolderPicker ? exists : Directory.Exists(Path.GetDirectoryName(path));
                if ((EnsureFileExists && !exists) || (EnsurePathExists && !pathExists))
                {
                    Console.WriteLine("\"" + path + "\" does not exist, refused");
                    continue;
                }

                mFileNames.Add(path);
                if (!Multiselect)
                {
                    break;
                }
            }
            return mFileNames.Count > 0 ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }
}
