using System.ServiceModel;
using System.ServiceModel.Channels;

namespace sollaVel.ServiceReference
{
    /// <summary>
    /// Contract of the filing web service (Services.svc). None of its operations is called here.
    /// </summary>
    [ServiceContract(ConfigurationName = "ServiceReference.IServices")]
    public interface IServices
    {
    }

    public class ServicesClient : ClientBase<IServices>, IServices
    {
        public ServicesClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }
    }
}
