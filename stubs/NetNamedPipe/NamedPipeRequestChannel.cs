// Part of the stand-in for the Windows named-pipe transport (see NetNamedPipeBinding).
namespace System.ServiceModel
{
    using System.IO;
    using System.IO.Pipes;
    using System.ServiceModel.Channels;
    using System.Threading.Tasks;

    /// <summary>
    /// Connects when opened to the local pipe named by the address's path, and sends one request
    /// at a time. Its framing serves the service's end of the pipe too.
    /// </summary>
    public class NamedPipeRequestChannel : ChannelBase, IRequestChannel
    {
        private static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, int.MaxValue);

        private readonly NamedPipeClientStream _pipe;

        private readonly MessageEncoder _encoder;

        private readonly long _maxReceivedMessageSize;

        public NamedPipeRequestChannel(
            ChannelManagerBase manager, EndpointAddress address, Uri via, MessageEncoder encoder, long maxReceivedMessageSize)
            : base(manager)
        {
            RemoteAddress = address;
            Via = via;
            _encoder = encoder;
            _maxReceivedMessageSize = maxReceivedMessageSize;
            _pipe = new NamedPipeClientStream(".", address.Uri.AbsolutePath.Trim('/'), PipeDirection.InOut);
        }

        public EndpointAddress RemoteAddress { get; }

        public Uri Via { get; }

        public static void WriteMessage(Stream stream, MessageEncoder encoder, Message message)
        {
            var buffer = encoder.WriteMessage(message, int.MaxValue, Buffers);
            stream.Write(BitConverter.GetBytes(buffer.Count));
            stream.Write(buffer);
            stream.Flush();
        }

        /// <summary>
        /// Throws EndOfStreamException when the other end has closed the pipe.
        /// </summary>
        public static Message ReadMessage(Stream stream, MessageEncoder encoder, long maxReceivedMessageSize)
        {
            var buffer = new byte[4];
            stream.ReadExactly(buffer);
            var size = BitConverter.ToInt32(buffer);
            if (size > maxReceivedMessageSize)
            {
                throw new QuotaExceededException($"A message of {size} bytes exceeds MaxReceivedMessageSize.");
            }

            buffer = new byte[size];
            stream.ReadExactly(buffer);
            return encoder.ReadMessage(new ArraySegment<byte>(buffer), Buffers);
        }

        internal static IAsyncResult Completed(AsyncCallback callback, object state)
        {
            var task = Task.FromResult(state);
            callback?.Invoke(task);
            return task;
        }

        public Message Request(Message message) => Request(message, DefaultSendTimeout);

        /// <summary>
        /// A broken pipe or an oversized reply leaves the stream unusable, so it faults the channel.
        /// </summary>
        public Message Request(Message message, TimeSpan timeout)
        {
            lock (_pipe)
            {
                try
                {
                    WriteMessage(_pipe, _encoder, message);
                    return ReadMessage(_pipe, _encoder, _maxReceivedMessageSize);
                }
                catch (Exception exception) when (exception is IOException || exception is QuotaExceededException)
                {
                    Fault();
                    throw exception as CommunicationException ?? new CommunicationException(exception.Message, exception);
                }
            }
        }

        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
            => BeginRequest(message, DefaultSendTimeout, callback, state);

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            var task = Task.Factory.StartNew(_ => Request(message, timeout), state);
            task.ContinueWith(completed => callback?.Invoke(completed));
            return task;
        }

        public Message EndRequest(IAsyncResult result) => ((Task<Message>)result).GetAwaiter().GetResult();

        /// <summary>
        /// ClientBase.Open calls OnOpening but not OnOpen, so the pipe connects here. A missing
        /// service is reported as the real transport reports it.
        /// </summary>
        protected override void OnOpening()
        {
            base.OnOpening();
            try
            {
                _pipe.Connect(0);
            }
            catch (TimeoutException exception)
            {
                throw new EndpointNotFoundException($"No service listens at {RemoteAddress}.", exception);
            }
        }

        /// <summary>
        /// Close and Abort both pass here, and neither calls OnClose.
        /// </summary>
        protected override void OnClosing()
        {
            base.OnClosing();
            _pipe.Dispose();
        }

        protected override void OnOpen(TimeSpan timeout) { }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => Completed(callback, state);

        protected override void OnEndOpen(IAsyncResult result) { }

        protected override void OnClose(TimeSpan timeout) { }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => Completed(callback, state);

        protected override void OnEndClose(IAsyncResult result) { }

        protected override void OnAbort() { }
    }
}
