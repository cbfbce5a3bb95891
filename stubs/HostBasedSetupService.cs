// Stand-in device: the methods of IPS_HostBasedSetupService.
namespace Intel.Management.Wsman
{
    internal class HostBasedSetupService : DeviceService
    {
        public HostBasedSetupService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "IPS_HostBasedSetupService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            throw new WsmanInvokeException(method + " is not supported");
        }
    }
}
