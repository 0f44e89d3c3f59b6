namespace LanlaZa.BlueWhale.Dto.Manifest
{
    using System.Runtime.Serialization;

    [DataContract]
    public class FileForUpload
    {
        /// <summary>
        /// The relative name of the file, with forward slashes.
        /// </summary>
        [DataMember]
        public string FilePath { get; set; }
    }
}
