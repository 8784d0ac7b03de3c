using System;
using System.ServiceModel;
using YouTrackDataSync.SpiraSoapService;

namespace YouTrackDataSync
{
    /// <summary>
    /// Creates the client of the Spira SOAP web service
    /// </summary>
    public static class SpiraClientFactory
    {
        /// <summary>
        /// Returns a client for the service at the given URL; the service keeps the login and the
        /// connected project in its session cookie, and documents travel inside the messages
        /// </summary>
        public static SoapServiceClient CreateClient(Uri serviceUrl)
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            if (serviceUrl.Scheme == Uri.UriSchemeHttps)
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            binding.AllowCookies = true;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            return new SoapServiceClient(binding, new EndpointAddress(serviceUrl));
        }
    }
}
