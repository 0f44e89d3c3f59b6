// Part of the stand-in for the Windows named-pipe transport (see NetNamedPipeBinding).
namespace System.ServiceModel
{
    using System.ServiceModel.Channels;

    public class NamedPipeChannelFactory : ChannelFactoryBase<IRequestChannel>
    {
        private readonly MessageEncoder _encoder;

        private readonly long _maxReceivedMessageSize;

        public NamedPipeChannelFactory(BindingContext context, long maxReceivedMessageSize)
            : base(context.Binding)
        {
            _encoder = context.BindingParameters.Find<MessageEncodingBindingElement>().CreateMessageEncoderFactory().Encoder;
            _maxReceivedMessageSize = maxReceivedMessageSize;
        }

        protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
            => new NamedPipeRequestChannel(this, address, via, _encoder, _maxReceivedMessageSize);

        protected override void OnOpen(TimeSpan timeout) { }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            => NamedPipeRequestChannel.Completed(callback, state);

        protected override void OnEndOpen(IAsyncResult result) { }
    }
}
