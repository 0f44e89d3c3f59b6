// Stand-in for the local data service, a separate program that this project does not have. It
// serves IService on the pipe BlueWhaleDataService in WCF's default wire form, framed as the
// transport stand-in (stubs/NetNamedPipe) frames it, to several clients at once. Its command line
// names the data schemas that it holds; uploaded files go to a store folder, named by hash.
namespace DataService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;

    using LanlaZa.BlueWhale.DataService.Shared;

    public static class Program
    {
        private const string Namespace = "http://tempuri.org/";

        private static readonly MessageEncoder Encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder;

        public static Task Main(string[] args) => Run(args, CancellationToken.None);

        /// <summary>
        /// Serves until cancelled, then returns once every open connection has closed.
        /// </summary>
        public static async Task Run(string[] schemaNames, CancellationToken cancellationToken)
        {
            var service = new StoreService(schemaNames);
            Console.WriteLine($"Data service stand-in; store: {StoreService.StoreFolder}");
            var connections = new List<Task>();
            while (true)
            {
                var pipe = new NamedPipeServerStream("BlueWhaleDataService", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    await Task.WhenAll(connections).ConfigureAwait(false);
                    return;
                }

                connections.Add(Task.Run(() => Serve(service, pipe)));
            }
        }

        private static void Serve(IService service, NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    while (true)
                    {
                        var request = NamedPipeRequestChannel.ReadMessage(pipe, Encoder, int.MaxValue);
                        NamedPipeRequestChannel.WriteMessage(pipe, Encoder, Dispatch(service, request));
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"Connection closed: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// The operation is the action's last segment; a Task-returning XAsync method is the
        /// operation X.
        /// </summary>
        private static Message Dispatch(IService service, Message request)
        {
            var action = request.Headers.Action;
            var operation = action.Substring(action.LastIndexOf('/') + 1);
            var method = typeof(IService).GetMethods().Single(m => m.Name == operation || m.Name == operation + "Async");

            var body = request.GetReaderAtBodyContents();
            body.ReadStartElement(operation, Namespace);
            var arguments = method.GetParameters()
                .Select(parameter => new DataContractSerializer(parameter.ParameterType, parameter.Name, Namespace).ReadObject(body))
                .ToArray();

            var result = method.Invoke(service, arguments);
            var resultType = method.ReturnType;
            if (result is Task)
            {
                resultType = resultType.GetGenericArguments()[0];
                result = ((dynamic)result).Result;
            }

            var reply = new MemoryStream();
            using (var writer = XmlWriter.Create(reply))
            {
                writer.WriteStartElement(operation + "Response", Namespace);
                if (resultType != typeof(void))
                {
                    new DataContractSerializer(resultType, operation + "Result", Namespace).WriteObject(writer, result);
                }

                writer.WriteEndElement();
            }

            reply.Position = 0;
            return Message.CreateMessage(request.Version, action + "Response", XmlReader.Create(reply));
        }
    }
}
