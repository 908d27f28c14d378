using System.ServiceModel;

namespace KactusDiscovery
{
    // Canal WCF del contrato T en net.tcp://{valueA}:{valueB}/{nombre de T sin la I inicial}
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            EndpointAddress pDireccion = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name.Substring(1));
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), pDireccion).CreateChannel();
        }
    }
}
