using System.ServiceModel;

namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// ScannerManagementService機能 REST I/F (Log, Update, Info)
    /// </summary>
    [ServiceContract]
    public interface IScannerManagementService : ILogService, IUpdateService, IMIBService
    {
    }
}
