namespace LanlaZa.BlueWhale.Dto.Manifest
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Members travel by name, so renaming one breaks the contract with the service.
    /// </summary>
    [DataContract]
    public class UploadFileInfo
    {
        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public string RelativeFileFullName { get; set; }

        [DataMember]
        public string[] SubTypes { get; set; }
    }
}
