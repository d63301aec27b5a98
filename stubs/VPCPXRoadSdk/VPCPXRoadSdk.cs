// Stand-in for the VPCP X-Road SDK and the national document exchange behind it:
// the exchange is a folder, and each answer comes from checks of the file that is sent.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text.Json;
using VPCPXRoadSdk.eDocument;
using VPCPXRoadSdk.eDocument.Model;

namespace VPCPXRoadSdk
{
    public enum ServiceType { eDocument }

    public class ClientConf
    {
        internal readonly string ExchangeDir;

        // true: the settings come from the program's App.config.
        public ClientConf(bool fromAppConfig)
        {
            if (fromAppConfig)
                ExchangeDir = ConfigurationManager.AppSettings["VPCPExchangeDir"];
        }
    }

    public class VPCPXRoadSdkClient
    {
        public ServiceType type;

        public object CreateService(ClientConf conf)
        {
            return type == ServiceType.eDocument ? new DocumentService(conf) : null;
        }
    }

    public class jsonHeaderInfo
    {
        readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        public void Add(string key, string value) { fields[key] = value; }

        public string getJson() { return JsonSerializer.Serialize(fields); }
    }
}

namespace VPCPXRoadSdk.eDocument
{
    public class DocumentService
    {
        readonly string exchangeDir;

        internal DocumentService(ClientConf conf) { exchangeDir = conf.ExchangeDir; }

        /// <summary>
        /// Unlike the real exchange, headerJson is ignored and ErrorCode is never set. The answer
        /// depends only on whether the file is empty and whether a file of that name already sits
        /// in the exchange folder.
        /// </summary>
        public SendEdocResponse sendEdoc(string headerJson, string edocPath)
        {
            byte[] edoc = File.ReadAllBytes(edocPath);
            string delivered = Path.Combine(exchangeDir, Path.GetFileName(edocPath));
            if (edoc.Length == 0)
                return Fail("Empty attachment");
            if (File.Exists(delivered))
                return Fail("Knobstick is duplicated");
            Directory.CreateDirectory(exchangeDir);
            File.WriteAllBytes(delivered, edoc);
            return new SendEdocResponse { status = "OK" };
        }

        static SendEdocResponse Fail(string errorDesc)
        {
            return new SendEdocResponse { status = "FAIL", ErrorDesc = errorDesc };
        }
    }
}

namespace VPCPXRoadSdk.eDocument.Model
{
    public class SendEdocResponse
    {
        public string status;
        public string ErrorCode;
        public string ErrorDesc;
    }
}
