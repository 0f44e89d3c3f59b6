namespace LanlaZa.BlueWhale.Dto
{
    using System.IO;
    using System.Text.Json;

    public static class JsonHelper
    {
        public static void SaveToFile<T>(T value, string path) => File.WriteAllText(path, JsonSerializer.Serialize(value));

        /// <summary>
        /// Writes value as its runtime type, as metadata of any type needs.
        /// </summary>
        public static string ToJson(object value) => JsonSerializer.Serialize(value);
    }
}
