// Small working replacement for the service wrapper of the maker's own discovery library, which
// no registry serves. It builds a WCF channel to the application server at host:port.
using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        /// <summary>
        /// The contract requires sessions, hence net.tcp. The endpoint is named after the contract.
        /// </summary>
        public ServiceWrapper(string host, string port)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }
    }
}
