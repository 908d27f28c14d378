using System.ServiceModel;

namespace KactusDiscovery
{
    // Canal WCF del contrato T en net.tcp://{pServidor}:{pPuerto}/{nombre de T sin la I inicial}, cifrado con TLS:
    // el servidor se autentica con un certificado de confianza emitido para pServidor
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string pServidor, string pPuerto)
        {
            EndpointAddress pDireccion = new EndpointAddress("net.tcp://" + pServidor + ":" + pPuerto + "/" + typeof(T).Name.Substring(1));
            NetTcpBinding pBinding = new NetTcpBinding(SecurityMode.Transport);
            // The client sends no certificate.
            pBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            Channel = new ChannelFactory<T>(pBinding, pDireccion).CreateChannel();
        }
    }
}
