// Stand-in device: the methods of IPS_HostBasedSetupService. It keeps the certificate chain it is
// sent, leaf first, and moves CertChainStatus from NotStarted (0) to InProgress (1) to Complete (2)
// when the root arrives.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Management.Wsman
{
    internal class HostBasedSetupService : DeviceService
    {
        private const string InvalidParameter = "1";
        private const string InvalidState = "3";
        private const string InvalidCertificate = "4";
        private const string ChainLengthExceeded = "5";
        private const int MaxChainLength = 4;

        private List<X509Certificate2> _chain = new List<X509Certificate2>();

        public HostBasedSetupService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "IPS_HostBasedSetupService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            if (method != "AddNextCertInChain")
                throw new WsmanInvokeException(method + " is not supported");

            X509Certificate2 cert;
            try
            {
                cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(input.Text("NextCertificate")));
            }
            catch (Exception)
            {
                return InvalidParameter;
            }
            bool isLeaf = input.Text("IsLeafCertificate") == "true";
            bool isRoot = input.Text("IsRootCertificate") == "true";

            // The leaf comes first, then each certificate's issuer, up to a self-signed root.
            if (target.Text("CertChainStatus") == "2" || isLeaf != (_chain.Count == 0))
                return InvalidState;
            if (_chain.Count > 0 && _chain[_chain.Count - 1].Issuer != cert.Subject)
                return InvalidCertificate;
            if (isRoot && cert.Subject != cert.Issuer)
                return InvalidCertificate;
            if (_chain.Count == MaxChainLength)
                return ChainLengthExceeded;

            _chain.Add(cert);
            target.Set("CertChainStatus", isRoot ? "2" : "1");
            return "0";
        }
    }
}
