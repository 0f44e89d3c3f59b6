// Part of the stand-in for the Windows named-pipe transport (see NetNamedPipeBinding).
namespace System.ServiceModel
{
    using System.ServiceModel.Channels;

    public class NamedPipeTransportBindingElement : TransportBindingElement
    {
        public override string Scheme => "net.pipe";

        public override BindingElement Clone() => new NamedPipeTransportBindingElement { MaxReceivedMessageSize = MaxReceivedMessageSize };

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) => typeof(TChannel) == typeof(IRequestChannel);

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
            => (IChannelFactory<TChannel>)new NamedPipeChannelFactory(context, MaxReceivedMessageSize);
    }
}
