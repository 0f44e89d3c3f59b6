namespace LanlaZa.BlueWhale.Dto
{
    using System;
    using System.IO;

    public static class PathHelpers
    {
        /// <summary>
        /// valnoBex/DataService/Uploads under CommonApplicationData, beside the client's Logs
        /// folder; created when missing.
        /// </summary>
        public static string UploadsDirectory
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Directory.CreateDirectory(Path.Combine(root, "valnoBex", "DataService", "Uploads")).FullName;
            }
        }
    }
}
