namespace LanlaZa.BlueWhale.Dto
{
    using System.Collections.Generic;

    /// <summary>
    /// The staged folders of the uploads directory that were handed to the service.
    /// </summary>
    public sealed class UploadsTracker
    {
        private readonly HashSet<string> _uploadingFolders = new HashSet<string>();

        public static UploadsTracker Instance { get; } = new UploadsTracker();

        public void MarkDirAsUploading(string folder)
        {
            lock (_uploadingFolders)
            {
                _uploadingFolders.Add(folder);
            }
        }

        public void CleanUploadsFolders()
        {
            lock (_uploadingFolders)
            {
                _uploadingFolders.Clear();
            }
        }
    }
}
