// The README's example: runs each job of A.DataServiceClient once against the data service.
namespace Example
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using A;
    using LanlaZa.BlueWhale.Dto;

    /// <summary>
    /// Runs schema lookup, a pause and release, one upload batch and, on request, CleanUp, in that
    /// order, on one client, which the using block disposes at the end.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The flag may appear anywhere. Removing it leaves the schema name first and the files
            // after it: "S --cleanup x.txt" becomes ["S", "x.txt"].
            var cleanUp = args.Contains("--cleanup");
            args = args.Where(arg => arg != "--cleanup").ToArray();
            // At least a schema name and one file are needed.
            if (args.Length < 2)
            {
                Console.WriteLine("No file given: dotnet run --project example -- <schema name> [--cleanup] <file>...");
                return;
            }

            // Every file is checked before any connection is made, so a bad path stops the run
            // early.
            var missingFile = args.Skip(1).FirstOrDefault(file => !File.Exists(file));
            if (missingFile != null)
            {
                Console.WriteLine($"No such file: {missingFile}");
                return;
            }

            using (var client = new DataServiceClient())
            {
                var schema = client.GetDataSchema(args[0]);
                // An unknown schema does not stop the run; the null schema is still passed to
                // ScheduleUploadAsync.
                Console.WriteLine(schema == null ? $"No schema named {args[0]}" : $"Schema: {schema.Name}");
                Console.WriteLine($"Paused until {client.Pause()}");
                client.Release();
                Console.WriteLine("Released");

                // Only the file name is kept, so files from different folders arrive flat and side
                // by side.
                var files = args.Skip(1)
                    .Select(file => new UploadFile { RelativeFileFullName = Path.GetFileName(file), FileStream = File.OpenRead(file) })
                    .ToArray();
                await client.ScheduleUploadAsync(files, new { Machine = Environment.MachineName }, schema);
                Console.WriteLine($"Scheduled {files.Length} file(s)");

                if (cleanUp)
                {
                    client.CleanUp();
                    Console.WriteLine("Cleaned up");
                }
            }
        }
    }
}
