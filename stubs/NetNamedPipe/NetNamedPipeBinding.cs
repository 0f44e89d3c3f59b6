// Stand-in for the Windows named-pipe transport of WCF (System.ServiceModel.NetNamedPipe), which
// no package serves on this platform: requests go to a local pipe as a 4-byte length and the
// binary-encoded message, and the reply comes back the same way.
namespace System.ServiceModel
{
    using System.ServiceModel.Channels;

    public class NetNamedPipeBinding : Binding
    {
        public long MaxReceivedMessageSize { get; set; } = 65536;

        public override string Scheme => "net.pipe";

        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection
            {
                new BinaryMessageEncodingBindingElement(),
                new NamedPipeTransportBindingElement { MaxReceivedMessageSize = MaxReceivedMessageSize }
            };
        }
    }
}
