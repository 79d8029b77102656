using System.IO;
using System.Runtime.Serialization.Json;

using System.ServiceModel;
using System.ServiceModel.Web;


namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// 大容量ファイル送信POSTメソッド向けAccessToken取得インタフェース
    /// </summary>
    [ServiceContract]
    public interface IAccessTokenService
    {
        // サーバ情報を取得
        [OperationContract]
        Stream Connect(); /* エラーはError */
    }
}
