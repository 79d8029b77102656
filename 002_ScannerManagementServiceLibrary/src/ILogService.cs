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
        Stream GetLogInformation(); /* エラーはError */

        // ログタイプ取得
        [OperationContract]
        Stream GetLogType(); /* エラーはError */

        // ログタイプ設定
        [OperationContract]
        Stream SetLogType(long ID);  /* エラーはError */

        // ログファイル作成開始
        [OperationContract]
        Stream CreateLogFile();  /* エラーはError */

        // ログファイル取得処理
        [OperationContract]
        Stream GetLogFile(); /* エラーはError */

        // ログファイル削除
        [OperationContract]
        void DeleteLogFile(); /* エラーはError */

    }
}
