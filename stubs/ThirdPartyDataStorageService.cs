// Stand-in device: the methods of AMT_ThirdPartyDataStorageService.
namespace Intel.Management.Wsman
{
    internal class ThirdPartyDataStorageService : DeviceService
    {
        public ThirdPartyDataStorageService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "AMT_ThirdPartyDataStorageService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            throw new WsmanInvokeException(method + " is not supported");
        }
    }
}
