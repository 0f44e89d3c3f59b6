/*
 * A manifest reply listing the files the service still needs.
 */
namespace LanlaZa.BlueWhale.Dto.Manifest
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ManifestResponse
    {
        [DataMember]
        public FileForUpload[] FilesForUpload { get; set; }
    }
}
