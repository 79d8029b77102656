/*
 * Web HTTP contract for scanner program update files, with most operations returning a Stream for
 * the raw response body. A whole file can be sent in one PUT with Type and SubType, or sent
 * through the resumable routes. The resumable routes are keyed by a FileID that the delete and
 * information routes also take.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace ScannerManagementServiceLibrary
{
    // メモ: [リファクター] メニューの [名前の変更] コマンドを使用すると、コードと config ファイルで同時にインターフェイス名 "IUpdateService" を変更できます。
    [ServiceContract]
    public interface IUpdateService
    {
        /// <summary>
        /// スキャナプログラム更新データ作成
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "Update?Type={Type}&SubType={SubType}", Method = "PUT")]
        Stream CreateUpdateFile(Stream streamData, long Type, long SubType);

        /// <summary>
        /// The Stream parameter receives the raw POST request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "Update/resumable", Method = "POST")]
        Stream CreateChunkedUpdateFile(Stream streamData);

        /// <summary>
        /// FileID is bound from the URI segment as a string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "Update/resumable/{FileID}", Method = "PUT")]
        Stream UploadUpdateFile(Stream streamData, string FileID);

        /// <summary>
        /// Returns no response body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "Update/{FileID}", Method = "DELETE")]
        void DeleteUpdateFile(string FileID);

        [OperationContract]
        [WebGet(UriTemplate = "Update")]
        Stream GetUpdateFileList();

        /// <summary>
        /// Differs from the list route only by the trailing FileID segment.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "Update/{FileID}")]
        Stream GetUpdateFileInformation(string FileID); 
    }
}
