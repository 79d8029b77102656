using System;
using System.IO.Pipes;
using System.Text;
using System.IO;

namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// SMS Download & Upload Service接続クラス
    /// ここでは、スキャナーアップデートダウンロード用ファイルが作成完了通知のみ
    /// </summary>
    class UpdateConnectClient
    {
        //******************************************
        // データメンバー
        //******************************************
        public string PipeName { get; set; }

        //******************************************
        // コンストラクタ
        //******************************************
        public UpdateConnectClient()
        {
            //- [PipeName :パイプ名]を設定
            PipeName = @"SMS_DR_UPDATE_CONNECT";
        }

        //******************************************
        // 更新通知
        //   FileID：更新情報ファイルID
        //******************************************
        public void SendUpdateInfo(String FileID)
        {
            // Opens a client on the local machine for the pipe named by PipeName; every failure,
            // including a 3-second connect timeout, is swallowed, so a missed notification is
            // never reported to the caller.
            using (NamedPipeClientStream ns = new NamedPipeClientStream(PipeName))
            {
                try
                {
                    //--------------------
                    // パイプ初期化
                    //--------------------
                    //- サーバーとの接続(3秒タイムアウト)
                    if (!ns.IsConnected)
                        ns.Connect(3000);

                    //- 送信用バッファ初期化
                    BinaryWriter bw = new BinaryWriter(ns);
                    // The writer and reader share one pipe stream; the reply is read only after
                    // the whole request has been written.
                    BinaryReader br = new BinaryReader(ns);
                    //- 受信用バッファ初期化
                    byte[] SendMessage = new byte[64];
                    //----------------------------------------
                    // 送信 データの形式
                    // ----0----|----1----|----2----|----3----
                    // 0x00008001
                    // ファイル名文字数
                    // ファイル名(Unicode 文字列）
                    //--------------------------
                    // #メッセージコード： 0x00008001 ：更新情報ファイルの電文ID
                    // #ファイル名文字数：ファイル名の文字数
                    // #ファイル名：更新情報ファイル名
                    //----------------------------------------

                    Array.Copy(BitConverter.GetBytes(0x00008001), 0, SendMessage, 0, 4);        // メッセージID
                    // The message is a fixed 64-byte block: 4 bytes of message ID, 4 bytes of
                    // character count, then UTF-16 name bytes from offset 8. That leaves 56 bytes,
                    // or 28 characters; an 18-digit ID from CreateNewFileID takes 36 bytes and
                    // fits.
                    Array.Copy(BitConverter.GetBytes(FileID.Length), 0, SendMessage, 4, 4);                 // 文字数

                    // A FileID longer than 28 characters makes Array.Copy throw, and the catch
                    // below drops it silently. Bytes after the name stay zero.
                    Array.Copy(Encoding.Unicode.GetBytes(FileID), 0, SendMessage, 8, FileID.Length * 2);          // ファイル名

                    bw.Write(SendMessage);

                    byte[] ReadMessage = new byte[128];
                    // A single Read may return fewer than 128 bytes. The result code is taken from
                    // offset 4 and is not checked.
                    br.Read(ReadMessage, 0, ReadMessage.Length);
                    UInt32 ResultCode = BitConverter.ToUInt32(ReadMessage, 4);

                    //- サーバーとの切断
                    ns.Close();
                    return;
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// ScannerManagementService更新情報ファイル構成情報クラス
    /// </summary>
    [System.Xml.Serialization.XmlRoot("UpdateFileInfo")]
    public class UpdateFileInfo
    {
        //******************************************
        // データメンバー（XMLシリアライズ）
        //******************************************
        public string FileName { get; set; }           // 更新ファイル名
        /// <summary>
        /// The ID is the shared base name of the package file (.zip/.exe), its .xml info file, and
        /// any .upl profile file.
        /// </summary>
        public string FileID { get; set; }             // 更新情報ファイルID
        /// <summary>
        /// Status values used here: 1 = transfer in progress, 2 = transfer complete, 3 = installing.
        /// Deletion is refused while the status is 1 or 3.
        /// </summary>
        public long Status { get; set; }        // 状態
        public long SubType { get; set; }       // サブタイプ
        public long UpdateType { get; set; }    // 種別
        /// <summary>
        /// For chunked uploads this is the size the client declared up front. For single uploads it
        /// is the size actually written.
        /// </summary>
        public long DeclaredSize { get; set; }  // 宣言された更新ファイルのサイズ
    }
}
