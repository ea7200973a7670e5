/*
 * Creates a folder, by default a randomly named one under the system temp path, and deletes it
 * with all its contents on Dispose.
 */
using System;
using System.IO;

namespace Elravo.VoiceOverHelper.Shared
{
    public class TemporaryFolderHandle : IDisposable
    {
        public string Folder { get; private set; }
        public TemporaryFolderHandle(string aTargetFolder = null, bool aUseRandomFolder = true)
        {
            Folder = aTargetFolder ?? Path.GetTempPath();
            if (aUseRandomFolder)
                Folder = Path.Combine(Folder, Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            // When aUseRandomFolder was false, this recursively deletes aTargetFolder itself.
            Directory.Delete(Folder, true);
        }
    }
}
