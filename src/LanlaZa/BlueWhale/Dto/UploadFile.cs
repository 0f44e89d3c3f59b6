/*
 * One file handed to the client: its relative name, contents and SubTypes.
 */
namespace LanlaZa.BlueWhale.Dto
{
    using System.IO;

    public class UploadFile
    {
        public string RelativeFileFullName { get; set; }

        public Stream FileStream { get; set; }

        public string[] SubTypes { get; set; }
    }
}
