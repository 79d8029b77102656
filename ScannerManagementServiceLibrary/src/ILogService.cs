using System.IO;
using System.Runtime.Serialization.Json;

using System.ServiceModel;
using System.ServiceModel.Web;


namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// ScannerManagementService機能 Log管理I/F
    /// </summary>
    [ServiceContract]
    public interface ILogService
    {
        // ログ情報取得
        [OperationContract]
        [WebGet(UriTemplate = "Log")]
        Stream GetLogInformation(); /* エラーはError */

        // ログタイプ取得
        [OperationContract]
        [WebGet(UriTemplate = "Log/Type")]
        Stream GetLogType(); /* エラーはError */

        // ログタイプ設定
        [OperationContract]
        [WebInvoke(UriTemplate = "Log/Type?ID={ID}", Method = "PUT")]
        Stream SetLogType(long ID);  /* エラーはError */

        // ログファイル作成開始
        [OperationContract]
        [WebInvoke(UriTemplate = "Log/File", Method = "PUT")]
        Stream CreateLogFile();  /* エラーはError */

        // ログファイル取得処理
        [OperationContract]
        [WebGet(UriTemplate = "Log/File")]
        Stream GetLogFile(); /* エラーはError */

        // ログファイル削除
        [OperationContract]
        [WebInvoke(UriTemplate = "Log/File", Method = "DELETE")]
        void DeleteLogFile(); /* エラーはError */

    }
}
