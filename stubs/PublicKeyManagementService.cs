// Stand-in device: the methods of AMT_PublicKeyManagementService.
namespace Intel.Management.Wsman
{
    internal class PublicKeyManagementService : DeviceService
    {
        public PublicKeyManagementService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "AMT_PublicKeyManagementService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            throw new WsmanInvokeException(method + " is not supported");
        }
    }
}
