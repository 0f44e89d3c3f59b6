/*
 * A data schema the service holds, known only by its name.
 */
namespace LanlaZa.BlueWhale.Dto.Manifest
{
    using System.Runtime.Serialization;

    [DataContract]
    public class RequestedDataSchema
    {
        [DataMember]
        public string Name { get; set; }
    }
}
