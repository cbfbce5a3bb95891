// Stand-in device: the methods of AMT_WiFiPortConfigurationService.
namespace Intel.Management.Wsman
{
    internal class WiFiPortConfigurationService : DeviceService
    {
        public WiFiPortConfigurationService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "AMT_WiFiPortConfigurationService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            throw new WsmanInvokeException(method + " is not supported");
        }
    }
}
