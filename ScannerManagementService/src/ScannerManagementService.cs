/*
 * Runs the scanner management REST contract as a Windows service. OnStart builds a streamed web
 * binding and opens a WebServiceHost at the configured BaseAddress, and OnStop closes it. The host
 * is held in one field that both methods share, and the nested mapper makes every request body
 * raw.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.ServiceProcess;
using ScannerManagementServiceLibrary;

namespace ScannerManagementService
{
    /// <summary>
    /// ScannerManagementService Windowsサービス: REST I/F (WebServiceHost) の開始/停止
    /// </summary>
    class ScannerManagementService : ServiceBase
    {
        private WebServiceHost m_Host;

        public ScannerManagementService()
        {
            ServiceName = "ScannerManagementService";
        }

        protected override void OnStart(string[] args)
        {
            // Stream bodies (update packages) arrive raw whatever their Content-Type.
            WebHttpBinding binding = new WebHttpBinding
            {
                TransferMode = TransferMode.Streamed,
                MaxReceivedMessageSize = long.MaxValue,
                ContentTypeMapper = new RawContentTypeMapper()
            };
            m_Host = new WebServiceHost(typeof(ScannerManagementServiceLibrary.ScannerManagementService),
                new Uri(ConfigurationManager.AppSettings["BaseAddress"]));
            // The empty relative address puts the endpoint at the base address itself, so
            // templates such as "Update/{FileID}" sit directly under it.
            m_Host.AddServiceEndpoint(typeof(IScannerManagementService), binding, "");
            m_Host.Open();
        }

        protected override void OnStop()
        {
            if (m_Host != null)
            {
                m_Host.Close();
                // Clearing the field makes a repeated OnStop do nothing.
                m_Host = null;
            }
        }

        class RawContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                // Returning Raw for every Content-Type hands Stream parameters the unparsed body,
                // even for JSON or XML requests.
                return WebContentFormat.Raw;
            }
        }
    }
}
