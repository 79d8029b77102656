/*
 * Static helpers that read the attached scanner's model from a MIB data file and check it against
 * the installed scanner list. They also write JSON command files that ask a utility to export logs
 * or settings. Each command file names the model, the operation, the data file to produce and a
 * result log path, which is returned through a ref parameter. Old output and result files are
 * deleted first, so any file found later was written after the call. Every helper catches all
 * exceptions and returns an empty string, false or the English default instead.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Xml;

namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// Selnevel SMS　Scanner Connectorのファイル連携処理機能を実装したクラス
    /// <remarks>
    /// ファイル連携機能のみの利用
    /// 　１．ユーティリティ記載のデバイス名情報をを取得する
    /// 　２．機種がSMSのスキャナー一覧に有るか？有ればSupportScannerConnectorの値が１か否か？
    /// 　３．ユーティリティのログファイル取得開始通知JSONファイルを作成し、元に取得データ、取得したログファイルのパスを返却
    /// （為念）機種がSMSのスキャナー一覧に無い/見つからない場合は、３．は失敗
    /// </remarks>
    /// </summary>
    public class UtilityScannerConnector
    {
        // フォルダ直下のファイルパス取得
        private static string FolderFilePath(string FolderPath, string FileName)
        {
            // Path.Combine returns FileName alone when it is rooted, and ".." segments can climb
            // out of the folder. The directory comparison rejects both cases, so a Model or FileID
            // that escapes the folder ends in the caller's catch block.
            string FilePath = Path.Combine(FolderPath, FileName);
            if (!String.Equals(Path.GetDirectoryName(Path.GetFullPath(FilePath)),
                    Path.GetFullPath(FolderPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException();
            }
            return FilePath;
        }

        // 機種名取得
        public static string GetModelName()
        {
            // Any failure, including a missing file, malformed XML or a missing node, gives an
            // empty model name.
            string ModelName = "";
            try
            {
                // 機種名取得
                string strTempPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Selnevel Electronics\SMS",
                    "ScannerMIBData.xml");

                if (!File.Exists(strTempPath))
                {
                    // XML定義ファイルがない！
                    throw new FileNotFoundException();  // 例外エラー
                }

                // ロードループ
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(strTempPath);

                // The XPath selects the Object element whose Name attribute is ceDvInfoDeviceName
                // under /Objects/ceDeviceInfo, and its inner text is the model name.
                XmlNode node = xmlDoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoDeviceName']");
                if (node != null)
                {
                    ModelName = node.InnerText;
                }
            }
            catch (Exception)
            {
                ModelName = "";
            }

            return ModelName;
        }

        // SMSのScannerList.xmlをチェックして、指定スキャナーがサポート対象か否かを返却する（リストに無ければサポート対象ではないが答え）
        public static bool SupportScanner(string Name)
        {
            // Unlike the MIB file, the list is read from the 32-bit program files folder, and
            // false is the answer whenever anything is missing or fails.
            bool res = false;

            try
            {
                // 機種名取得
                string strTempPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    @"Selnevel Electronics\SMS",
                    "ScannerList.xml");

                if (!File.Exists(strTempPath))
                {
                    // XML定義ファイルがない！
                    throw new FileNotFoundException();  // 例外エラー
                }

                // ロードループ
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(strTempPath);


                // 渡された機種名とScannerList.xmlのデータを比較して、見つけたらSupportScannerConnectorのノード値共に取得
                // 見つけないので、デフォルトはサポート対象外スキャナーとする
                // (SMSのリストに無ければサポート対象外スキャナー)

                XmlNodeList nodes = xmlDoc.SelectNodes(@"ScannerList/scanner");
                // Names are compared without case, and the first matching scanner decides the
                // answer. A scanner entry with no name child raises an exception, and the catch
                // below turns that into false.
                foreach (XmlNode node in nodes)
                {
                    // 比較
                    if (String.Compare(node.SelectSingleNode("name").InnerText, Name, true) == 0)
                    {
                        // 一致したら、SupportScannerConnectorの値をチェックして返却
                        XmlNode searchnode = node.SelectSingleNode("SupportScannerConnector");
                        if (searchnode != null)
                        {
                            // A value of 1 or more means supported, and 0 or less means not
                            // supported. Text that Int32.Parse cannot read throws, and the result
                            // is false.
                            if (Int32.Parse(searchnode.InnerText) > 0)
                            {
                                // １以上はサポート対象
                                res = true;
                            }
                        }
                        break;  //ループ抜ける
                    }
                }

            }
            catch (Exception)
            {
                res = false;
            }

            return res;
        }

        /// <summary>
        /// For FileID "123" and Model "M1", the data file is M1_ScannerLog_123.zip and the result
        /// is M1_Result_123.log, both in the scanner log folder, while the command is 123.json in
        /// the SMS folder. Returns the JSON path, or "" on failure; logFilePath may already be set
        /// when a later step fails.
        /// </summary>
        public static string CreateLogExportCommandFile(string FileID, string Model, ref string logFilePath)
        {
            string res = "";

            try
            {
                // 出力ファイル名生成
                string scannerLogFileName = string.Format("{0}_ScannerLog_{1}.zip", Model, FileID);

                string scannerLogFilePath = FolderFilePath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Selnevel Electronics\Scanner drivers\log"),
                    scannerLogFileName);

                // 既存のファイルは削除しておく
                if (File.Exists(scannerLogFilePath))
                    File.Delete(scannerLogFilePath);

                // 戻るファイルも削除
                logFilePath = FolderFilePath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Selnevel Electronics\Scanner drivers\log"),
                    string.Format("{0}_Result_{1}.log", Model, FileID)); // result_40_11719.log

                // The result log is deleted before the command is written, so its presence later
                // shows a result from this request.
                if (File.Exists(logFilePath))
                    File.Delete(logFilePath);


                // JSONオブジェクト生成
                JObject commandJson = new JObject(
                    new JProperty("Model", Model),
                    new JProperty("Operation", "Get-ScannerLog"),
                    new JProperty("DataFile", scannerLogFilePath),                     // ユーティリティのファイル取得先
                    new JProperty("ResultFile", logFilePath));      // ユーティリティのファイル取得結果通知先

                // 渡しファイル名生成
                res = FolderFilePath(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Selnevel Electronics\\SMS"),    //SMSフォルダ
                    string.Format("{0}.json", FileID));

                if (File.Exists(res))
                    File.Delete(res);

                // Encoding.Unicode writes UTF-16 little-endian with a byte order mark.
                System.IO.File.WriteAllText(res, commandJson.ToString(), Encoding.Unicode);
            }
            catch (Exception)
            {
                res = "";
            }

            return res;

        }




        /// <summary>
        /// Unlike the log export, the result log goes in the SMS folder. Command is copied into
        /// Operation, and SettingFilePath goes into DataFile without any folder check.
        /// </summary>
        public static string CreateSettingExportCommandFile(string FileID, string Model, string Command, string SettingFilePath,
            ref string logFilePath, ref string Debuglog)
        {
            string res = "";

            try
            {
                // SMSフォルダ名
                string SMSFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Selnevel Electronics\\SMS");    //SMSフォルダ

                // 戻るファイル削除
                logFilePath = FolderFilePath(
                    SMSFolderPath,
                    string.Format("{0}_Result_{1}.log", Model, FileID)); // result_40_11719.log

                if (File.Exists(logFilePath))
                    File.Delete(logFilePath);

                // JSONオブジェクト生成
                JObject commandJson = new JObject(
                    new JProperty("Model", Model),
                    new JProperty("Operation", Command),            // Export/Import
                    new JProperty("DataFile", SettingFilePath),     // 生成したファイルパス
                    new JProperty("ResultFile", logFilePath));      // ユーティリティのファイル取得結果通知先

                // 渡しファイル名生成
                res = FolderFilePath(SMSFolderPath, string.Format("{0}.json", FileID));

                if (File.Exists(res))
                    File.Delete(res);

                System.IO.File.WriteAllText(res, commandJson.ToString(), Encoding.Unicode);

                // Debuglog receives the JSON text only after the file has been written; on failure
                // it keeps whatever value the caller passed in.
                Debuglog = commandJson.ToString();
            }
            catch (Exception)
            {
                res = "";
            }

            return res;

        }


        /// <summary>
        /// Maps a sub-ID to a localization operation name, falling back to English.
        /// </summary>
        public static string CreateOperationForLocalizeFile(long SubID)
        {
            string res = "Get-Localize-en";

            try
            {
                // SubID - 100 が言語番号
                long lang = SubID - 100;
                // The language number is SubID minus 100: 105 gives 5 and "Get-Localize-ja". A
                // value below 100 or above 114 falls to the default, English.
                switch (lang)
                {
                    case 0: res = "Get-Localize-en"; break;
                    case 1: res = "Get-Localize-de"; break;
                    case 2: res = "Get-Localize-es"; break;
                    case 3: res = "Get-Localize-fr"; break;
                    case 4: res = "Get-Localize-it"; break;
                    case 5: res = "Get-Localize-ja"; break;
                    case 6: res = "Get-Localize-ko"; break;
                    case 7: res = "Get-Localize-nl"; break;
                    case 8: res = "Get-Localize-pt"; break;
                    case 9: res = "Get-Localize-ru"; break;
                    case 10: res = "Get-Localize-th"; break;
                    case 11: res = "Get-Localize-tr"; break;
                    case 12: res = "Get-Localize-vi"; break;
                    case 13: res = "Get-Localize-zh-CN"; break;
                    case 14: res = "Get-Localize-zh-TW"; break;
                    default: res = "Get-Localize-en"; break;
                }
 

            }
            catch (Exception)
            {
                res = "Get-Localize-en";
            }

            return res;
        }
    }
}
