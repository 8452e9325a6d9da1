using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Opens the service host the clients connect to: a reliable session over named pipes on
    /// Windows, and net.tcp on 127.0.0.1 where the runtime is Mono, which lacks both.
    /// </summary>
    public static class WcfServiceUtil
    {
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        public static ServiceHost StandupServiceHost(Type serviceType, Type contractType, string endpointName)
        {
            ServiceHost host;
            CustomBinding binding;
            if (Type.GetType("Mono.Runtime") == null)
            {
                host = new ServiceHost(serviceType, new Uri(string.Format("{0}{1}", k.WinSvcPipeBaseUri, k.WinSvcPipeName)));

                var secureSessionBinding = new ReliableSessionBindingElement
                {
                    Ordered = true, // => Messages are guaranteed to be delivered in sending order
                    InactivityTimeout = TimeSpan.MaxValue
                };

                binding = new CustomBinding(
                    secureSessionBinding,
                    new NamedPipeTransportBindingElement());
            }
            else
            {
                int port = RegistryHelper.GetSetting(k.ConfigKey.WcfTcpPort, k.ConfigDefault.WcfTcpPort);
                host = new ServiceHost(serviceType, new Uri(string.Format("net.tcp://127.0.0.1:{0}/{1}", port, k.WinSvcPipeName)));
                binding = new CustomBinding(new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement());
            }

            binding.ReceiveTimeout = TimeSpan.MaxValue;

            host.AddServiceEndpoint(contractType, binding, endpointName);
            host.Open();
            Log.InfoFormat("Service host open at {0}", host.Description.Endpoints[0].Address);
            return host;
        }
    }
}
