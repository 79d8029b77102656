using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace ScannerManagementServiceLibrary
{
    // メモ: [リファクター] メニューの [名前の変更] コマンドを使用すると、コードと config ファイルで同時にインターフェイス名 "IMIBService" を変更できます。
    [ServiceContract]
    public interface IMIBService
    {
        /// <summary>
        /// スキャナ情報の取得
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "Info")]
        Stream GetScannerInfo();

        /// <summary>
        /// スキャナの設定ファイルの生成
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "Info/Scanner?Type={Type}&SubType={SubType}", Method = "PUT")]
        Stream CreateScannerSettingFile(long Type, long SubType);

        /// <summary>
        /// スキャナの設定ファイルの生成状態取得
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "Info/Scanner")]
        Stream GetScannerSettingFileStatus();

        /// <summary>
        /// スキャナの設定ファイルの取得
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "Info/Scanner/File")]
        Stream GetScannerSettingFile();

        /// <summary>
        /// スキャナの設定ファイルの削除
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "Info/Scanner", Method = "DELETE")]
        void DeleteScannerSettingFile();
    }
}
