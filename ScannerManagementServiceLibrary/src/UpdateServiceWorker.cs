/*
 * Stores uploaded update packages in a fixed subfolder of the common application data directory.
 * Each package is an ID-named .zip or .exe with a matching .xml record of its declared size, type
 * and status. A whole file arrives in one POST through CreateUpdateFile, or it arrives in parts:
 * CreateChunkedUpdateFile reserves an ID with an empty file at status 1, then UploadUpdateFile
 * writes ranges until the file reaches the declared size and the status becomes 2. When status 2
 * is reached, the ID is sent over a named pipe by UpdateConnectClient. Before an ID is issued,
 * limits on file count and free disk space are read from Appconfig, with fixed fallbacks. Every
 * path is built through UploadFolderFilePath, which rejects names that resolve outside the folder.
 */
using System;
using System.IO;
using System.Xml;	// Xml関連
using System.Xml.Serialization;
using System.Diagnostics;


namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// ScannerManagementServiceのアップロード/ダウンロード処理機能を実装したクラス
    /// </summary>
    class UpdateServiceWorker
    {
        //******************************************
        // データメンバー
        //******************************************
        public RalroVanLog TraceLog { set; get; }

        //******************************************
        // トレースログ出力
        //******************************************
        private void WriteLog(string lpszMessage, RALROVAN_LOGTYPE dwFlags)
        {
            // TraceLog is optional; when it is not set, messages are dropped and callers do not
            // need to check it.
            if (TraceLog != null)
                TraceLog.WriteLog(lpszMessage, dwFlags);
        }

        //--- ファイル操作 ------------------------------
        // アップロード/ダウンロードファイル格納フォルダのPROPERTY
        protected String UploadUserDataFolder
        {
            get
            {
                // The path is rebuilt on every get, and the backslash check keeps exactly one
                // separator before the subfolder, so a base path such as C:\ProgramData and one
                // such as C:\ProgramData\ give the same result.
                String CommonDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                if (!CommonDir.EndsWith("\\"))
                    CommonDir = CommonDir + "\\";
                CommonDir = CommonDir
                    + "Selnevel Electronics\\SMS\\UpDate";
                return CommonDir;
            }
        }

        //******************************************
        // MultipartFileの更新情報ファイル作成PUTインタフェース
        //   <pre>
        //   サーバ接続情報を取得する。
        //  	<wsdl:operation name="CreateUpdateFile">
        //     		<wsdl:input message="Provider:CreateUpdateFileRequest" />
        //     		<wsdl:output message="Provider:CreateUpdateFileResponse" />
        // 	</wsdl:operation>
        //   </pre>
        //   記： InstanceContextMode.PerSessionモードであるが、このメソットは非Statefullにスループット向上を図る
        //******************************************
        public UpdateInformation CreateMultipartUpdateFile(System.IO.Stream streamData)
        {
            // The whole body is read to the end and thrown away, and the same fixed description is
            // returned every time; nothing is written to disk, no ID is generated and no limit is
            // checked.
            UpdateInformation ui = new UpdateInformation();
            try
            {
                // ファイルデータはストリームから読み捨て
                using (StreamReader reader = new System.IO.StreamReader(streamData))
                {
                    reader.ReadToEnd();
                }
                // ダミー情報作成
                ui.FileName = "Driver.zip";
                ui.UpdateType = 0;
                ui.Size = 3000;
                ui.ContentLength = 3000;
                ui.createdDate = "2012-04-01T12:00:00+09:00";
                ui.modifiedDate = "2013-11-10T09:55:00+09:00";
                ui.FileID = "2013070515593254";
                ui.Status = 3;
            }
            catch (Exception ex)
            {
                WriteLog(string.Format("[SMSLIB] CreateMultipartUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", 
                    ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
            }
            return ui;
        }

        //******************************************
        // 更新情報ファイル作成POSTインタフェース
        //******************************************
        public UpdateInformation CreateUpdateFile(System.IO.Stream streamData, long Type, long SubType, long FileContentType)
        {
            UpdateInformation ui = new UpdateInformation();
            // FileID stays empty until CreateNewFileID runs. If a failure comes earlier, the
            // cleanup in the catch block builds its paths from the empty string.
            string FileID = "";

            try
            {
                //-- リソース使用状況チェック
                if (CheckMaxUploadFileCount() == false)         // アップロードファイル最大数をチェック
                {
                    // The count limit is reported as UnauthorizedAccessException and the disk
                    // limit as IOException. Both reach the caller through the logging-and-rethrow
                    // catch below.
                    throw new UnauthorizedAccessException();    // 例外エラー
                }

                if (CheckDiskFreeSpace() == false)              // ディスク空き容量をチェック
                {
                    throw new IOException();                    // 例外エラー
                }

                // 更新情報ファイルIDを生成して更新情報ファイルフォルダをチェック
                FileID = CreateNewFileID();
                // The folder has to exist before the FileStream below can create the data file in
                // it.
                CreateDataFolder();

                // アップロードファイルの作成
                string strFilePath = UploadFilePath(FileID, FileContentType);

                // FileMode.Create truncates any existing file. Each Read may return fewer than
                // 10,240,000 bytes, so only ReadSize bytes are written per pass, and the loop ends
                // when Read returns 0 at the end of the body.
                using (FileStream createStream = new FileStream(strFilePath, FileMode.Create))
                {
                    int ReadSize = 0;
                    int packetsize = 10240000; // 10MB
                    byte[] chunk = new byte[packetsize];

                    while ((ReadSize = streamData.Read(chunk, 0, packetsize)) > 0)
                    {
                        createStream.Write(chunk, 0, ReadSize);
                    }
                }

                //-- 更新情報ファイル作成
                FileInfo f = new FileInfo(strFilePath);
                UpdateFileInfo fi = new UpdateFileInfo();
                fi.FileName = UploadFileName(FileID, FileContentType);
                // The declared size is taken from the length actually written, so a single-POST
                // upload is complete at once and goes straight to status 2 without any range
                // uploads.
                fi.DeclaredSize = f.Length;
                fi.FileID = FileID;
                fi.Status = (long)UPDATESTATUS.UPLOADED;   // ２：通信完了
                fi.UpdateType = Type;
                fi.SubType = SubType;

                // xmlファイル保存
                string xmlFilePath = UploadInfoFilePath(FileID);
                // The record is saved before NotifyToUpdateMgr sends the ID, so the .xml exists by
                // then. SendUpdateInfo catches its own errors, so a failed notification does not
                // fail the upload.
                SaveInfoFile(xmlFilePath, fi);
                
                //-- 更新ファイル作成通知
                NotifyToUpdateMgr(FileID);

                ui.FileName = UploadFileName(FileID, FileContentType);
                ui.UpdateType = Type;
                ui.SubType = SubType;
                ui.Size = f.Length;
                ui.ContentLength = f.Length;
                // The "O" round-trip format gives ISO 8601 text with fractional seconds and the
                // local offset.
                ui.createdDate = f.CreationTime.ToString("O");
                ui.modifiedDate = f.LastWriteTime.ToString("O");
                ui.FileID = FileID;
                ui.Status = fi.Status;

            }
            catch (Exception ex)
            {
                WriteLog(string.Format("[SMSLIB] CreateUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", 
                    ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);

                //- ファイル削除
                string DeleteFilePath = SearchUploadFilePath(FileID);
                // Cleanup finds the data file by ID, checking .exe before .zip, and deletes it
                // together with its .xml record, so a failed request leaves no partial package
                // that UploadedFileCount would count.
                if (File.Exists(DeleteFilePath))
                    File.Delete(DeleteFilePath);

                string InfoFilePath = UploadInfoFilePath(FileID);
                if (File.Exists(InfoFilePath))
                    File.Delete(InfoFilePath);

                throw ex;   // 例外エラー
            }
            return ui;
        }

        //******************************************
        // 大容量更新情報ファイル作成POSTインタフェース
        //******************************************
        public UpdateInformation CreateChunkedUpdateFile(string ContentsType, System.IO.Stream streamData)
        {
            UpdateInformation ui = new UpdateInformation();
            string FileID = "";

            // ZIP is the default until the request body says otherwise.
            long FileContentType = (long)ScannerManagementServiceLibrary.FileContentType.FILE_ZIP;

            try
            {
                string xmlType = "application/xml";

                //-- Requestメッセージ（XML形式/JSON形式）取得
                UpdateFileInformation fi;
                // The comparison ignores case but must otherwise be exact, so a value such as
                // "application/xml; charset=utf-8" goes to the JSON branch instead.
                if (ContentsType.ToLowerInvariant() == xmlType.ToLowerInvariant())
                {
                    fi = new UpdateFileInformation();
                    string xmlString = new System.IO.StreamReader(streamData).ReadToEnd();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlString);

                    // GetElementsByTagName finds the first element with each name anywhere in the
                    // document. Length is required and must not be 0. Type, SubType and
                    // ContentType are optional and keep their initial values when absent. Text
                    // that long.Parse cannot read raises FormatException.
                    XmlNodeList nodes = xmlDoc.GetElementsByTagName("Length");
                    if (nodes.Count > 0)
                    {
                        fi.Length = long.Parse(nodes.Item(0).InnerText);
                        if (fi.Length == 0)
                        {
                            throw new InvalidDataException();    // アップロードファイルの指定が正しく無い
                        }
                    }
                    else
                    {
                        throw new InvalidDataException();    // アップロードファイルの指定が正しく無い
                    }
                    nodes = xmlDoc.GetElementsByTagName("Type");
                    if (nodes.Count > 0)
                    {
                        fi.Type = long.Parse(nodes.Item(0).InnerText);
                    }
                    nodes = xmlDoc.GetElementsByTagName("SubType");
                    if (nodes.Count > 0)
                    {
                        fi.SubType = long.Parse(nodes.Item(0).InnerText);
                    }
                    nodes = xmlDoc.GetElementsByTagName("ContentType");
                    if (nodes.Count > 0)
                    {
                        fi.ContentType = nodes.Item(0).InnerText;
                    }
                }
                else
                {
                    // The JSON branch reads the same fields through DataContractJsonSerializer,
                    // and a Length of 0 is rejected here as well.
                    System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(UpdateFileInformation));
                    fi = (UpdateFileInformation)ser.ReadObject(streamData);
                    if (fi.Length == 0)
                    {
                        throw new InvalidDataException();    // アップロードファイルの指定が正しく無い
                    }
                }

                // Only an exact, case-insensitive match on application/octet-stream selects .exe;
                // any other value is stored as .zip.
                string exeType = "application/octet-stream";
                // A body without ContentType leaves it null and gets the ZIP default.
                if (fi.ContentType != null && fi.ContentType.ToLowerInvariant() == exeType.ToLowerInvariant())
                {
                    FileContentType = (long)ScannerManagementServiceLibrary.FileContentType.FILE_EXE;
                }
                else
                {
                    FileContentType = (long)ScannerManagementServiceLibrary.FileContentType.FILE_ZIP;
                }

                //-- リソース使用状況チェック
                if (CheckMaxUploadFileCount() == false)         // アップロードファイル最大数をチェック
                {
                    throw new UnauthorizedAccessException();    // 例外エラー
                }

                // Both limits are checked only after the request body has parsed, so a malformed
                // request fails without touching the disk.
                if (CheckDiskFreeSpace() == false)              // ディスク空き容量をチェック
                {
                    throw new IOException();                    // 例外エラー
                }

                // 更新情報ファイルIDを生成し、情報ファイルを作成
                FileID = CreateNewFileID();
                CreateDataFolder();
                
                // アップロードファイルを作成して先頭ブロック格納
                string strFilePath = UploadFilePath(FileID, FileContentType);

                // An empty data file of length 0 is created here, or an existing one is truncated.
                // Later UploadUpdateFile calls open this file and fill it in place.
                using (FileStream createStream = new FileStream(strFilePath, FileMode.Create))
                {
                }

                FileInfo f = new FileInfo(strFilePath);

                //-- 更新情報ファイル作成
                UpdateFileInfo fiu = new UpdateFileInfo();
                fiu.FileName = UploadFileName(FileID, FileContentType);
                // Unlike the single-POST path, the declared size comes from the request and not
                // from the file. UploadUpdateFile requires every Content-Range total to equal this
                // number.
                fiu.DeclaredSize = fi.Length;
                fiu.FileID = FileID;
                // Status 1 is the only state in which UploadUpdateFile accepts ranges.
                fiu.Status = (long)UPDATESTATUS.UPLOADING;     // 1:通信中
                fiu.UpdateType = fi.Type;
                fiu.SubType = fi.SubType;

                // xmlファイル保存
                string xmlFilePath = UploadInfoFilePath(FileID);
                SaveInfoFile(xmlFilePath, fiu);

                ui.FileName = UploadFileName(FileID, FileContentType);
                ui.UpdateType = fiu.UpdateType;
                ui.SubType = fiu.SubType;
                ui.Size = f.Length;                 // 初期化段階は０
                ui.ContentLength = fiu.DeclaredSize;
                ui.createdDate = f.CreationTime.ToString("O");
                ui.modifiedDate = f.LastWriteTime.ToString("O");
                ui.FileID = fiu.FileID;
                ui.Status = fiu.Status;
            }
            catch (Exception ex)
            {
                WriteLog(string.Format("[SMSLIB] CreateChunkedUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", 
                    ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                //- ファイル削除
                string DeleteFilePath = SearchUploadFilePath(FileID);
                if (File.Exists(DeleteFilePath))
                    File.Delete(DeleteFilePath);

                string InfoFilePath = UploadInfoFilePath(FileID);
                if (File.Exists(InfoFilePath))
                    File.Delete(InfoFilePath);

                throw ex;   // 例外エラー
            }
            return ui;
        }

        //******************************************
        // 大容量ファイルアップロード PUTインタフェース
        //******************************************
        public UpdateInformation UploadUpdateFile(string ContentRange, System.IO.Stream streamData, string FileID, long FileContentType)
        {
            UpdateInformation ui = new UpdateInformation();

            try
            {
                //-- 引数チェック
                //-- 引数のContentRangeのパラメータチェック
                int fpos = ContentRange.IndexOf("-");
                // The format is start-last/total. For "0-1023/4096", fpos is 1 and spos is 6,
                // which gives start 0, last 1023 and total 4096. Both separators must appear after
                // position 0, and each part must parse as a long, so a prefix such as "bytes
                // 0-1023/4096" fails with FormatException.
                int spos = ContentRange.IndexOf("/");
                long startByte;
                long lastByte;
                long totalSize;

                if ((spos > 0) && (fpos > 0))
                {
                    string strStartByte = ContentRange.Substring(0, fpos);
                    string strLastByte = ContentRange.Substring(fpos + 1, spos - fpos - 1);
                    string strTotalSize = ContentRange.Substring(spos + 1, ContentRange.Length - spos - 1);

                    startByte = long.Parse(strStartByte);
                    lastByte = long.Parse(strLastByte);
                    totalSize = long.Parse(strTotalSize);

                    // lastByte is used only in this check; the body is written in full from
                    // startByte, however long it is.
                    if ((lastByte > totalSize) || (startByte > lastByte))
                    {
                        throw new InvalidDataException();    // アップロードファイルの指定が正しく無い
                    }
                }
                else
                {
                    throw new InvalidDataException();    // アップロードファイルの指定が正しく無い

                }

                //-- 該当アップロードファイルを取得
                string strFilePath = UploadFilePath(FileID, FileContentType);
                string xmlFilePath = UploadInfoFilePath(FileID);
                // The caller's FileContentType must match the type used at creation. Otherwise the
                // extension differs, the data file is not found and FileNotFoundException is
                // raised.
                if ((File.Exists(strFilePath) == false) || (File.Exists(xmlFilePath) == false))
                {
                    throw new FileNotFoundException();    // アップロードファイルの指定が正しく無い(見つからない)
                }

                // 更新情報ファイルを取得
                UpdateFileInfo fi = LoadInfoFile(xmlFilePath);

                // Once the status is 2, or any value other than 1, further ranges are refused with
                // UnauthorizedAccessException.
                if (fi.Status != (long)UPDATESTATUS.UPLOADING)
                {
                    throw new UnauthorizedAccessException();    // 状態が通信中でないので、更新開始できない
                }
                // The total in Content-Range must equal the size declared when the upload was
                // created.
                if (fi.DeclaredSize != totalSize)
                {   // Content-Lengthで指定したサイズを宣言したサイズが異なる場合
                    throw new InvalidDataException();    // アップロードファイルの指定が正しく無い
                }
                FileInfo f = new FileInfo(strFilePath);
                
                // A range may start at the current end of the file, which appends, or earlier,
                // which overwrites, but it may not leave a gap. With a file of 4096 bytes, a start
                // of 4096 is accepted and a start of 5000 is refused.
                if (startByte > f.Length)
                {
                    throw new InvalidDataException();    // アップロードファイルの指定が正しく無い   
                }

                // 該当ファイルに書き込み
                using (FileStream createStream = new FileStream(strFilePath, FileMode.Open))
                {
                    // FileMode.Open keeps the existing bytes. Writing from startByte overwrites
                    // data already there and extends the file past its end.
                    int ReadSize = 0;

                    int packetsize = 10240000; // 10MB
                    byte[] chunk = new byte[packetsize];

                    // ファイルポイント設定
                    createStream.Position = startByte;

                    while ((ReadSize = streamData.Read(chunk, 0, packetsize)) > 0)
                    {
                        createStream.Write(chunk, 0, ReadSize);
                    }
                }

                // 転送完了チェック
                FileInfo fe = new FileInfo(strFilePath);
                // Completion depends on the file length and not on the range end. With a declared
                // size of 4096, writing 3072-4095 onto a 3072-byte file brings it to 4096 and sets
                // status 2. A body that runs past the declared size also counts as complete.
                if (fe.Length >= fi.DeclaredSize)
                {
                    fi.Status = (long)UPDATESTATUS.UPLOADED;   // ２：通信完了
                }
                else
                {
                    fi.Status = (long)UPDATESTATUS.UPLOADING;    // そのまま
                }

                // xmlファイル更新
                SaveInfoFile(xmlFilePath, fi);
                // The ID is sent only on the PUT that completes the file; PUTs after that are
                // refused by the status check above.
                if(fi.Status == (long)UPDATESTATUS.UPLOADED)
                {   // ２：通信完了⇒更新ファイル作成通知
                    NotifyToUpdateMgr(FileID);
                }

                ui.FileName = UploadFileName(FileID, FileContentType);
                ui.UpdateType = fi.UpdateType;
                ui.SubType = fi.SubType;
                ui.Size = fe.Length;
                ui.ContentLength = fi.DeclaredSize;
                ui.createdDate = fe.CreationTime.ToString("O");
                ui.modifiedDate = fe.LastWriteTime.ToString("O");
                ui.FileID = FileID;
                ui.Status = fi.Status;

            }
            catch (Exception ex)
            {
                WriteLog(string.Format("[SMSLIB] UploadUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", 
                    ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;   // 例外エラー
            }
            return ui;
        }

        // 更新情報アップロードファイルを削除
        public ServiceResult DeleteUpdateFile(string FileID)
        {
            ServiceResult res = new ServiceResult();
            
            try
            {
                //- アップロードファイルの検索
                string strFilePath = SearchUploadFilePath(FileID);
                // SearchUploadFilePath returns null when neither .exe nor .zip exists, and
                // File.Exists then returns false. If there is no record, any data file found is
                // deleted and the call still reports 0.
                string xmlFilePath = UploadInfoFilePath(FileID);
                if (!File.Exists(xmlFilePath))
                {
                    if (File.Exists(strFilePath))
                        File.Delete(strFilePath);       //- ファイルを削除

                    res.Result = 0;
                    return res;
                }
                else
                {
                    //- 状態ファイル読み出し
                    UpdateFileInfo fi = LoadInfoFile(xmlFilePath);
                    // Packages still uploading (1) or installing (3) are refused with
                    // UnauthorizedAccessException; any other status allows deletion.
                    if ((fi.Status == (long)UPDATESTATUS.INSTALLING) || (fi.Status == (long)UPDATESTATUS.UPLOADING))
                    {
                        throw new UnauthorizedAccessException();    // 状態が「完了」または「通信中」
                    }
                }

                //- ファイル削除処理
                if (File.Exists(strFilePath))
                    File.Delete(strFilePath);       //- ファイルを削除
                // The record is removed even if no data file was found, and any .upl profile file
                // with the same ID is removed as well.
                File.Delete(xmlFilePath);

                //- ユーザプロファイルあればファイルを削除
                string userFilePath = UserProfileFilePath(FileID);
                if (File.Exists(userFilePath))
                    File.Delete(userFilePath);       //- プロファイルファイルを削除


                res.Result = 0;
            }
            catch (Exception ex)
            {
                WriteLog(string.Format("[SMSLIB] DeleteUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", 
                    ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;   // 例外エラー
            }
            return res;
        }

        // 更新ファイル情報リスト取得
        public UpdateFileList GetUpdateFileList()
        {
            UpdateFileList res = new UpdateFileList();
            try
            {
                //- 更新ファイルの一覧を検索
                string[] xmlFilesArray = Directory.GetFiles(UploadUserDataFolder, "*.xml");
                // Records are found by their .xml extension, but each one is then looked up by the
                // FileID stored inside it. A record that fails to load or look up is left out of
                // the list; failures inside GetUpdateFileInformation are still written to the log.
                foreach (string xmlFilePath in xmlFilesArray)
                {
                    try
                    {
                        UpdateFileInfo fi = LoadInfoFile(xmlFilePath);
                        UpdateInformation ui = GetUpdateFileInformation(fi.FileID);

                        //- リストに追加
                        res.FileList.Add(ui);
                    }
                    catch            // 例外が発生したら、リストに追加しない
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(string.Format("[SMSLIB] GetUpdateFileList Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", 
                    ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                // The outer catch handles failures of the directory listing itself, for example a
                // DirectoryNotFoundException when no folder has been created yet.
                throw ex;   // 例外エラー
            }
            return res;
        }

        // 更新情報ファイル情報取得
        public UpdateInformation GetUpdateFileInformation(string FileID)
        {
            UpdateInformation res = new UpdateInformation();

            try
            {
                //- アップロードファイルの検索

                string strFilePath = SearchUploadFilePath(FileID);
                string xmlFilePath = UploadInfoFilePath(FileID);
                // The .xml record is required, but the data file is not.
                if (!File.Exists(xmlFilePath))
                {
                    throw new System.IO.FileNotFoundException();
                }

                //- インポーフォメション取得
                UpdateFileInfo fi = LoadInfoFile(xmlFilePath);

                //- ファイルチェック
                if (File.Exists(strFilePath))
                {
                    FileInfo f = new FileInfo(strFilePath);
                    res.Size = f.Length;
                    res.createdDate = f.CreationTime.ToString("O");
                    res.modifiedDate = f.LastWriteTime.ToString("O");
                }
                else
                {
                    // A record without a data file reports size 0 and empty dates, while
                    // ContentLength still gives the declared size.
                    res.Size = 0;
                    res.createdDate = "";
                    res.modifiedDate = "";
                }

                res.FileName = fi.FileName;
                res.UpdateType = fi.UpdateType;
                res.SubType = fi.SubType;
                res.ContentLength = fi.DeclaredSize;
                res.FileID = fi.FileID;
                res.Status = fi.Status;

            }
            catch (Exception ex)
            {
                WriteLog(string.Format("[SMSLIB] GetUpdateFileInformation Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", 
                    ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;   // 例外エラー
            }
            return res;
        }

        //******************************************
        // プライベートメソッド
        //******************************************
        // ファイル操作
        // 更新ファイル数チェック
        private bool CheckMaxUploadFileCount()
        {
            // Returns false only when the number of packages is at least the limit; with the
            // default limit of 10, a tenth file blocks new uploads. Any error lets the upload go
            // ahead.
            bool res = true;
            try
            {
                // ファイル数カウント
                long FileMax = MaxUploadCount();
                if (UploadedFileCount() >= FileMax)
                {
                    res = false;
                }
            }
            catch
            {
                // 例外は無視
            }
            return res;
        }

        // 最大アップロード可能数を取得
        private long MaxUploadCount()
        {
            // The limit falls back to 10 when the config fails to load, has no MaxUploadCount key,
            // or holds text that long.Parse cannot read.
            long Count = 10;
            try
            {
                Appconfig conf = new Appconfig();
                conf.Load();
                Count = long.Parse(conf.GetValue("MaxUploadCount"));
            }
            catch
            {
                // 何か異常があれば固定値
                Count = 10;
            }
            return Count;
        }

        // アップロード済みファイル数を取得
        private long UploadedFileCount()
        {
            long Count = 0;
            // 更新ファイル数カウント
            //-- アップロードファイルの検索
            try
            {
                // Empty files reserved by CreateChunkedUpdateFile count as well. If the folder
                // cannot be listed, for example before it exists, the count is 0.
                string[] zipFilesArray = Directory.GetFiles(UploadUserDataFolder, "*.zip");
                string[] exeFilesArray = Directory.GetFiles(UploadUserDataFolder, "*.exe");

                Count = zipFilesArray.Length + exeFilesArray.Length;
            }
            catch
            {
                Count = 0;
            }
            return Count;
        }

        // 最後に作成した更新ファイルID
        private static long LastFileID = 0;
        /// <summary>
        /// LastFileID and this lock are static, so every instance in the process shares them.
        /// Holding the lock while comparing and storing gives concurrent requests distinct IDs.
        /// </summary>
        private static readonly object FileIDLock = new object();

        // 更新ファイルIDの作成
        private String CreateNewFileID()
        {
            // 更新ファイル名の作成
            DateTime dt = DateTime.Now;
            // The ID has 18 digits: yyyyMMddHHmmss followed by milliseconds padded to 4 digits,
            // for example 201307051559320254. An ID made within the clock tick of the last one is
            // moved past it, so two requests never share files.
            String strTemp = string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D4}"
                , dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);

            lock (FileIDLock)
            {
                // Two calls in the same millisecond both parse to 201307051559320254; the second
                // call returns 201307051559320255. IDs also keep increasing if the clock is set
                // back.
                LastFileID = Math.Max(long.Parse(strTemp), LastFileID + 1);
                return LastFileID.ToString();
            }
        }

        // 更新情報ファイルフォルダ作成
        protected void CreateDataFolder()
        {
            String strPath = UploadUserDataFolder;

            // 更新情報ファイルフォルダを確認！
            if (!Directory.Exists(strPath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(strPath);
            }
        }

        // 更新情報ファイル保存
        private void SaveInfoFile(String FilePath, UpdateFileInfo Info)
        {
            try
            {
                // xmlファイル作成
                XmlSerializer serialize = new XmlSerializer(typeof(UpdateFileInfo));
                // FileMode.Create replaces the whole record on every save, so each status change
                // rewrites all of its fields.
                FileStream fs = new FileStream(FilePath, FileMode.Create);
                serialize.Serialize(fs, Info);
                fs.Close();
            }
            catch (Exception ex)
            {
                throw ex;   // 例外エラー
            }
        }

        // 更新情報ファイル読み出し
        private UpdateFileInfo LoadInfoFile(String FilePath)
        {
            try
            {
                // Returns null when the file is absent. Each caller here either checks that the
                // file exists first or takes the path from a directory listing.
                if (File.Exists(FilePath))
                {
                    XmlSerializer serialize = new XmlSerializer(typeof(UpdateFileInfo));
                    using (FileStream fsr = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return (UpdateFileInfo)serialize.Deserialize(fsr);
                    }
                }
            }
            catch(Exception ex)
            {
                throw ex;   // 例外エラー
            }
            return null;
        }

        // 更新ファイル名取得
        private String UploadFileName(String FileID, Int64 FileContentType)
        {
            String strResFileName;

            // Only type 1 gives .exe; any other number gives .zip.
            if (FileContentType == (long)ScannerManagementServiceLibrary.FileContentType.FILE_EXE)
            {
                strResFileName = FileID + ".exe";
            }
            else
            {
                strResFileName = FileID + ".zip";
            }
            return strResFileName;
        }

        // 更新ファイル格納フォルダ直下のファイルパス取得
        private String UploadFolderFilePath(String FileName)
        {
            String FolderPath = UploadUserDataFolder;
            String FilePath = FolderPath + "\\" + FileName;
            // The full path's directory must equal the folder, compared without case and without a
            // trailing backslash. A FileID such as "..\x" resolves to the parent folder, and one
            // such as "a\b" resolves to a subfolder; both raise UnauthorizedAccessException.
            if (!String.Equals(Path.GetDirectoryName(Path.GetFullPath(FilePath)),
                    Path.GetFullPath(FolderPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException();
            }
            return FilePath;
        }

        // 更新ファイルパス取得
        private String UploadFilePath(String FileID, Int64 FileContentType)
        {
            return UploadFolderFilePath(UploadFileName(FileID, FileContentType));
        }

        // 更新情報ファイルパス取得
        private String UploadInfoFilePath(String FileID)
        {
            return UploadFolderFilePath(FileID + ".xml");
        }

        // ユーザプロファイルファイルパス取得
        private String UserProfileFilePath(String FileID)
        {
            return UploadFolderFilePath(FileID + ".upl");
        }

        // 更新マネージャに更新ファイル作成を通知
        private void NotifyToUpdateMgr(string FileID)
        {
            // A new client is used for each notification, and SendUpdateInfo catches its own
            // errors, so the caller never sees a pipe failure.
            UpdateConnectClient pipe = new UpdateConnectClient();
            pipe.SendUpdateInfo(FileID);
        }

        // 更新ファイルが存在するかを調査、存在するなら存在するパスを返す。両方とも存在したらEXEを返す
        private String SearchUploadFilePath(String FileID)
        {
            // EXEファイル検査
            String strResFilePath = UploadFilePath(FileID, (Int64)FileContentType.FILE_EXE);
            // When both exist, the .exe is returned first; when neither exists, the result is
            // null.
            if (File.Exists(strResFilePath))
            {
                return strResFilePath;
            }

            // ZIPファイル検査
            strResFilePath = UploadFilePath(FileID, (Int64)FileContentType.FILE_ZIP);
            if (File.Exists(strResFilePath))
            {
                return strResFilePath;
            }

            return null;
        }

        private bool CheckDiskFreeSpace()
        {
            bool res = true;
            try
            {
                // ディスク空き容量をチェック
                long MaxSize = MaxFreeSpaceSize();

                // GetPathRoot reduces the folder path to its drive root, for example C:\, and the
                // free space is measured there.
                DriveInfo dInfo = new DriveInfo(Path.GetPathRoot(UploadUserDataFolder));

                // Starting at MaxSize means a drive that is not ready passes the check, and any
                // exception also leaves the result true.
                long AvailableFreeSpace = MaxSize;

                if (dInfo.IsReady)
                {
                    AvailableFreeSpace = dInfo.AvailableFreeSpace;
                }
                if (AvailableFreeSpace < MaxSize)
                {
                    res = false;
                }
            }
            catch
            {
                // 例外は無視
            }
            return res;
        }

        // 必要空き容量値を取得
        private long MaxFreeSpaceSize()
        {
            // 10 × 1024 × 1024 fits in an int, and the (long) cast on the last factor makes the
            // final product the long value 10,737,418,240 instead of overflowing.
            long Size = 10 * 1024 * 1024 * (long)1024;      // 10GB
            try
            {
                Appconfig conf = new Appconfig();
                conf.Load();
                Size = long.Parse(conf.GetValue("MaxFreeSpaceSize"));
            }
            catch
            {
                // 何か異常があれば固定値
                Size = 10 * 1024 * 1024 * (long)1024;      // 10GB
            }
            return Size;
        }

    }
}
