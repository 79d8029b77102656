/*
 * Loads scanner status, history and driver details from an XML data file into an `Objects` value.
 * It also exports scanner settings through the external ScannerConnector.exe helper, and serves
 * the exported file back in byte ranges. `CreateScannerSettingFile` records the request in
 * ScannerInfo.xml with the in-progress status and then starts a background thread. That thread,
 * `DoCreateSettingFile`, reads the same info file, runs the helper and writes the final status
 * back. `GetSettingInformation`, `ReadSettingFile` and `DeleteScannerSettingFile` all work from
 * that shared info file. The last two refuse to act while the status still says the export is in
 * progress.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// Holds at most one export worker thread per instance; every other piece of state lives in
    /// files under the common application data folder, so separate instances see the same export
    /// status.
    /// </summary>
    internal class MIBServiceWorker
    {
        /// <summary>
        /// The export worker; it is replaced only when it is null or has already finished, as
        /// checked by `Join(1)` in `CreateScannerSettingFile`.
        /// </summary>
        private Thread SettingCreateThread;

        /// <summary>
        /// Optional logger; when it is null, `WriteLog` below silently drops every message.
        /// </summary>
        public RalroVanLog TraceLog { get; set; }
        private void WriteLog(string lpszMessage, RALROVAN_LOGTYPE dwFlags)
        {
            // The null-conditional call lets the worker run without a logger attached.
            TraceLog?.WriteLog(lpszMessage, dwFlags);
        }
        /// <summary>
        /// Always ends with a backslash, so callers build file paths by plain string concatenation
        /// (see `CreateSettingFilePath` and `DataInfoPath`).
        /// </summary>
        protected string DataFolder
        {
            get
            {
                var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // `GetFolderPath` may or may not return a trailing separator; adding one here
                // keeps the concatenation below from joining two folder names together.
                if (!dataFolder.EndsWith(@"\"))
                    dataFolder += @"\";
                dataFolder += @"Selnevel Electronics\SMS\ScannerInfo\";

                return dataFolder;
            }
        }
        /// <summary>
        /// Path of the XML info file (`UpdateFileInfo`) that holds the current export's FileID,
        /// file name, status and types; it is the hand-off point between the caller's thread and
        /// the worker thread.
        /// </summary>
        protected string DataInfoPath
        {
            get
            {
                return DataFolder + "ScannerInfo.xml";
            }
        }

        //--------------------------------------------------------------------------
        // MIB
        //--------------------------------------------------------------------------
        public Objects GetObjects()
        {
            // Starts with a default `Objects`; every field the XML does not supply keeps its
            // default, so a missing data file yields an empty but usable result.
            var objects = new Objects();

            try
            {
                // This data file sits one folder above `DataFolder` (in SMS itself, not in
                // ScannerInfo), so it is located independently of that property.
                string strFolderPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Selnevel Electronics\SMS");
                string strFilePath = Path.Combine(strFolderPath, "ScannerMIBData.xml");
                if (!System.IO.File.Exists(strFilePath))
                {
                    // A missing data file is not an error: the caller gets the default-filled
                    // objects and nothing is logged.
                    return objects;
                }

                //XML文書の読み込み
                var xmldoc = new XmlDocument();
                // A malformed XML file throws here, lands in the outer catch, is logged and is
                // rethrown to the caller.
                xmldoc.Load(strFilePath);
                XmlNode aXmlNodeA;

                //ceModuleVersion
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceModuleVersion']");
                // Each value is looked up by the `Name` attribute of an `Object` element under its
                // group; an absent element leaves the field untouched.
                if (aXmlNodeA != null)
                {
                    objects._ceSystemInfo.ceModuleVersion = aXmlNodeA.InnerText;
                }

                //ceEnableConnectTrap
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceEnableConnectTrap']");
                // Numeric fields each have their own try/catch, so one unparsable value (for
                // example "abc" or an empty string) is logged and skipped while the rest of the
                // file is still read.
                if (aXmlNodeA != null)
                {
                    try
                    {
                        // `long.Parse` uses the current culture and accepts only an integer, so a
                        // value such as "1.0" fails and the field stays at its default.
                        objects._ceSystemInfo.ceEnableConnectTrap = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        // The log line carries the raw text that failed to parse, so the bad value
                        // in the data file can be found from the log.
                        WriteLog(string.Format(@"[SMSLIB] ceEnableConnectTrap InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceEnablePowerTrap
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceEnablePowerTrap']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceSystemInfo.ceEnablePowerTrap = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceEnablePowerTrap InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceEnableLogonTrap
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceEnableLogonTrap']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceSystemInfo.ceEnableLogonTrap = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceEnableLogonTrap InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceEnableScanTrap
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceEnableScanTrap']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceSystemInfo.ceEnableScanTrap = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceEnableScanTrap InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceEnableRollerTrap
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceEnableRollerTrap']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceSystemInfo.ceEnableRollerTrap = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceEnableRollerTrap InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceEnableErrorTrap
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceEnableErrorTrap']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceSystemInfo.ceEnableErrorTrap = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceEnableErrorTrap InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceEnableUpdateTrap
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceEnableUpdateTrap']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceSystemInfo.ceEnableUpdateTrap = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceEnableUpdateTrap InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceNotifyErrorCategory
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceSystemInfo/Object[@Name='ceNotifyErrorCategory']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceSystemInfo.ceNotifyErrorCategory = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceNotifyErrorCategory InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceDvInfoDeviceName
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoDeviceName']");
                // Text fields need no parsing and are copied verbatim, including an empty string.
                if (aXmlNodeA != null)
                {
                    objects._ceDeviceInfo.ceDvInfoDeviceName = aXmlNodeA.InnerText;
                }

                //ceDvInfoDeviceType
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoDeviceType']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceDeviceInfo.ceDvInfoDeviceType = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceDvInfoDeviceType InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceDvInfoTimeStamp
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoTimeStamp']");
                if (aXmlNodeA != null)
                {
                    objects._ceDeviceInfo.ceDvInfoTimeStamp = aXmlNodeA.InnerText;
                }

                //ceDvInfoSerialNumber
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoSerialNumber']");
                if (aXmlNodeA != null)
                {
                    objects._ceDeviceInfo.ceDvInfoSerialNumber = aXmlNodeA.InnerText;
                }

                //ceDvfirmVersion
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvfirmVersion']");
                // The XML name (`ceDvfirmVersion`) differs from the target field name
                // (`ceDvInfofirmVersion`); renaming either side breaks this mapping.
                if (aXmlNodeA != null)
                {
                    objects._ceDeviceInfo.ceDvInfofirmVersion = aXmlNodeA.InnerText;
                }

                //ceDvInfoScanCount
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoScanCount']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        // The counters are parsed as `uint`, so a negative value such as "-1" or
                        // anything above 4294967295 fails and is logged rather than stored.
                        objects._ceDeviceInfo.ceDvInfoScanCount = uint.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceDvInfoScanCount InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceDvInfoRollerCount
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoRollerCount']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceDeviceInfo.ceDvInfoRollerCount = uint.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceDvInfoRollerCount InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceDvInfoDeviceStatus
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoDeviceStatus']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceDeviceInfo.ceDvInfoDeviceStatus = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceDvInfoDeviceStatus InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceDvInfoRollerStatus
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoRollerStatus']");
                if (aXmlNodeA != null)
                {
                    try
                    {
                        objects._ceDeviceInfo.ceDvInfoRollerStatus = long.Parse(aXmlNodeA.InnerText);
                    }
                    catch (Exception e)
                    {
                        WriteLog(string.Format(@"[SMSLIB] ceDvInfoRollerStatus InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                            , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                    }
                }

                //ceDvInfoErrorStatus
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoErrorStatus']");
                if (aXmlNodeA != null)
                {
                    objects._ceDeviceInfo.ceDvInfoErrorStatus = aXmlNodeA.InnerText;
                }

                //ceDvInfoHostName
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDeviceInfo/Object[@Name='ceDvInfoHostName']");
                if (aXmlNodeA != null)
                {
                    objects._ceDeviceInfo.ceDvInfoHostName = aXmlNodeA.InnerText;
                }

                //###########################
                // ErrorHistory
                //###########################

                XmlNodeList aXmlNodeListErrorHistory = xmldoc.SelectNodes("/Objects/ceDeviceInfo/ErrorHistory");

                // Only the first `ErrorHistory` element is read. Each child element becomes one
                // `ErrorInfo`, in document order.
                if (aXmlNodeListErrorHistory[0].HasChildNodes == true)
                {
                    for (int i = 0; i < aXmlNodeListErrorHistory[0].ChildNodes.Count; i++)
                    {
                        ErrorInfo info = new ErrorInfo();

                        // Inside each history entry the columns are `Value` elements told apart by
                        // their `id` attribute: here 1 is the error value and 2 is its date.
                        aXmlNodeA = aXmlNodeListErrorHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='1']");
                        if (aXmlNodeA != null)
                        {
                            info.Value = aXmlNodeA.InnerText;
                        }
                        aXmlNodeA = aXmlNodeListErrorHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='2']");
                        if (aXmlNodeA != null)
                        {
                            info.Date = aXmlNodeA.InnerText;
                        }

                        //ErrorListへ追加
                        objects._ceDeviceInfo.ErrorList.Add(info);
                    }
                }

                //###########################
                // ScanHistory履歴
                //###########################

                XmlNodeList aXmlNodeListScanHistory = xmldoc.SelectNodes("/Objects/ceDeviceInfo/ScanHistory");

                // Same pattern as ErrorHistory: the first `ScanHistory` element is read, and each
                // child gives one `ScanInfo` with id 1 = date, id 2 = result, id 3 = image count.
                if (aXmlNodeListScanHistory[0].HasChildNodes == true)
                {
                    for (int i = 0; i < aXmlNodeListScanHistory[0].ChildNodes.Count; i++)
                    {
                        ScanInfo info = new ScanInfo();

                        aXmlNodeA = aXmlNodeListScanHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='1']");
                        if (aXmlNodeA != null)
                        {
                            info.Date = aXmlNodeA.InnerText;
                        }

                        aXmlNodeA = aXmlNodeListScanHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='2']");
                        if (aXmlNodeA != null)
                        {
                            info.Result = aXmlNodeA.InnerText;
                        }

                        aXmlNodeA = aXmlNodeListScanHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='3']");
                        if (aXmlNodeA != null)
                        {
                            try
                            {
                                // A bad image count is logged and left at its default, but the
                                // entry is still added to the list.
                                info.ImageCount = uint.Parse(aXmlNodeA.InnerText);
                            }
                            catch (Exception e)
                            {
                                WriteLog(string.Format(@"[SMSLIB] ImageCount InnerText = {0}, Error = 0x{1}, Msg = {2}, TargetSite = {3}, StackTrace = {4}"
                                    , aXmlNodeA.InnerText, e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                            }
                        }

                        //ScanListへ追加
                        objects._ceDeviceInfo.ScanList.Add(info);
                    }
                }

                //###########################
                // UpdateHistory履歴
                //###########################

                //更新履歴
                XmlNodeList aXmlNodeListUpdateHistory = xmldoc.SelectNodes("/Objects/ceDeviceInfo/UpdateHistory");

                // Update entries map id 1 to date, id 2 to name, id 3 to result and id 4 to
                // version.
                if (aXmlNodeListUpdateHistory[0].HasChildNodes == true)
                {
                    for (int i = 0; i < aXmlNodeListUpdateHistory[0].ChildNodes.Count; i++)
                    {
                        UpdateInfo info = new UpdateInfo();

                        aXmlNodeA = aXmlNodeListUpdateHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='1']");
                        if (aXmlNodeA != null)
                        {
                            info.Date = aXmlNodeA.InnerText;
                        }

                        aXmlNodeA = aXmlNodeListUpdateHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='2']");
                        if (aXmlNodeA != null)
                        {
                            info.Name = aXmlNodeA.InnerText;
                        }

                        aXmlNodeA = aXmlNodeListUpdateHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='3']");
                        if (aXmlNodeA != null)
                        {
                            info.Result = aXmlNodeA.InnerText;
                        }

                        aXmlNodeA = aXmlNodeListUpdateHistory[0].ChildNodes[i].SelectSingleNode("Value[@id='4']");
                        if (aXmlNodeA != null)
                        {
                            info.Version = aXmlNodeA.InnerText;
                        }

                        //UpdateListへ追加
                        objects._ceDeviceInfo.UpdateList.Add(info);
                    }
                }

                //#########################################
                // Scanner Driver情報
                //#########################################

                //ceDRScannerInfo
                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDRScannerInfo/Object[@Name='ceDRDriverVersion']");
                // Driver and tool versions come from a separate `ceDRScannerInfo` group and are
                // copied as plain text.
                if (aXmlNodeA != null)
                {
                    objects._ceDRScannerInfo.ceDRDriverVersion = aXmlNodeA.InnerText;
                }

                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDRScannerInfo/Object[@Name='ceDRCappeVersion']");
                if (aXmlNodeA != null)
                {
                    objects._ceDRScannerInfo.ceDRCappeVersion = aXmlNodeA.InnerText;
                }

                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDRScannerInfo/Object[@Name='ceDRCOTVersion']");
                if (aXmlNodeA != null)
                {
                    objects._ceDRScannerInfo.ceDRCOTVersion = aXmlNodeA.InnerText;
                }

                aXmlNodeA = xmldoc.SelectSingleNode("/Objects/ceDRScannerInfo/Object[@Name='ceDRJobToolVersion']");
                if (aXmlNodeA != null)
                {
                    objects._ceDRScannerInfo.ceDRJobToolVersion = aXmlNodeA.InnerText;
                }

                //ceDRPluginsInfo
                XmlNodeList aXmlNodeListPlugins = xmldoc.SelectNodes("/Objects/ceDRScannerInfo/Plugins");
                // Plugin entries map id 1 to name and id 2 to version, one `PluginInfo` per child
                // of the first `Plugins` element.
                if (aXmlNodeListPlugins[0].HasChildNodes == true)
                {
                    for (int i = 0; i < aXmlNodeListPlugins[0].ChildNodes.Count; i++)
                    {
                        PluginInfo info = new PluginInfo();

                        aXmlNodeA = aXmlNodeListPlugins[0].ChildNodes[i].SelectSingleNode("Value[@id='1']");
                        if (aXmlNodeA != null)
                        {
                            info.Name = aXmlNodeA.InnerText;
                        }

                        aXmlNodeA = aXmlNodeListPlugins[0].ChildNodes[i].SelectSingleNode("Value[@id='2']");
                        if (aXmlNodeA != null)
                        {
                            info.Version = aXmlNodeA.InnerText;
                        }

                        //PluginListへ追加
                        objects._ceDRScannerInfo.PluginList.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure outside the per-field parsers ends the whole read; it is logged here
                // and passed on, so the caller gets no partial result.
                WriteLog(string.Format(@"[SMSLIB] GetObjects Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}"
                                         , e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }

            return objects;
        }

        //--------------------------------------------------------------------------
        // Scanner 設定情報
        //--------------------------------------------------------------------------
        public LogStatusInformaiton CreateScannerSettingFile(long Type, long SubType)
        {
            // Returned to report that the export was started; completion is seen later through
            // `GetSettingInformation`.
            var result = new LogStatusInformaiton();

            try
            {
                // The folder must exist before the info file can be saved below.
                CreateDataFolder();

                UpdateFileInfo info;
                if (File.Exists(DataInfoPath))
                {
                    info = LoadInfoFile(DataInfoPath);
                    // Only one export at a time: while the stored status is in progress, a new
                    // request is rejected with UnauthorizedAccessException, which the catch logs
                    // and rethrows.
                    if (info.Status == (long)LOGSTATUS.CORECTTING)
                    {
                        throw new UnauthorizedAccessException();
                    }
                    // The old file path is built from the stored SubType, so the previous export's
                    // file goes whatever kind the new request asks for. File.Delete does nothing
                    // when that file does not exist.
                    File.Delete(CreateSettingFilePath(info.FileID, info.SubType));
                }
                else
                {
                    // With no info file there is no earlier export to clean up, so a fresh record
                    // is started.
                    info = new UpdateFileInfo();
                }
                // A new timestamp-based ID gives the new export a distinct file name, so the new
                // file never collides with the one just deleted.
                info.FileID = CreateNewFileID();
                // The stored file name takes its extension from the new SubType: 6 gives ".zip",
                // anything else ".json".
                info.FileName = CreateSettingFileName(info.FileID, SubType);
                info.Status = (long)LOGSTATUS.CORECTTING;
                info.UpdateType = Type;
                info.SubType = SubType;
                // The record is written with the in-progress status before the thread starts. The
                // worker reads its FileID, UpdateType and SubType only from this file, and read
                // and delete calls are blocked from this point on.
                SaveInfoFile(DataInfoPath, info);
                // `Join(1)` waits at most 1 ms and returns true only if the previous worker has
                // ended, so a finished thread object is replaced by a new one.
                if (SettingCreateThread == null || (true == SettingCreateThread.Join(1)))
                {
                    SettingCreateThread = new Thread(new ThreadStart(DoCreateSettingFile));
                }
                if (SettingCreateThread.IsAlive == true)
                {
                    result.Status = (long)LOGSTATUS.CORECTTING;
                }

                // A background thread does not keep the process alive if the service stops
                // mid-export.
                SettingCreateThread.IsBackground = true;
                SettingCreateThread.Start();
                // The status returned is always "in progress" on success; the real outcome is
                // written to the info file by the worker.
                result.Status = (long)LOGSTATUS.CORECTTING;
            }
            catch (Exception e)
            {
                WriteLog(string.Format(@"[SMSLIB] CreateScannerSettingFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}"
                                         , e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                // Exceptions reach the caller after logging; an error raised after `SaveInfoFile`
                // leaves the info file as saved.
                throw e;
            }

            return result;
        }

        //--------------------------------------------------------------------------
        // SettingFile作成
        //--------------------------------------------------------------------------
        private void DoCreateSettingFile()
        {
            // `path` and `cmdPath` start empty so the `finally` block can test them safely even
            // when an exception occurs before they are assigned; `File.Exists("")` is false.
            string path = "";
            string cmdPath = "";
            Process Proc = null;
            try
            {

                // The worker relies on the record saved by `CreateScannerSettingFile`; without it
                // there is nothing to export.
                if (!File.Exists(DataInfoPath))
                {
                    throw new InvalidOperationException();
                }

                // The export parameters are read from disk instead of being passed in, so the
                // thread works from the record exactly as it was saved.
                var info = LoadInfoFile(DataInfoPath);

                // The helper is expected under the 32-bit Program Files folder; if it is missing
                // the export fails through the catch below.
                string connectorPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Selnevel Electronics\SMS", "ScannerConnector.exe");
                if (!File.Exists(connectorPath))
                {
                    throw new InvalidOperationException();
                }

                //機種名
                var modelName = UtilityScannerConnector.GetModelName();
                // An empty model name means no scanner answered; the exception only routes control
                // to the catch, which marks the export failed.
                if (modelName.Length == 0)
                {
                    throw new FileNotFoundException();
                }
                // Unsupported models also end in the failed status through the same catch.
                if (UtilityScannerConnector.SupportScanner(modelName) == false)
                {
                    throw new NotSupportedException();
                }

                // Same location that `CreateSettingFilePath` computes later, since `FileName` was
                // built by `CreateSettingFileName` and `DataFolder` ends in a backslash.
                string outFilePath = Path.Combine(DataFolder, info.FileName);
                string command = "";

                // Only UpdateType 1 is handled. SubType 4 exports scanner settings, 6 exports
                // push-job settings, and 100 to 199 use an operation derived from the SubType
                // itself. For example, 150 takes the third branch, while 200 or UpdateType 2 ends
                // in the else branch and fails.
                if (info.UpdateType == 1 && info.SubType == 4)
                {
                    // The helper call writes a command file and returns its path. Through `ref` it
                    // also sets `path`, where the connector will write its JSON result, and
                    // `command`, which is used only for logging.
                    cmdPath = UtilityScannerConnector.CreateSettingExportCommandFile(info.FileID, modelName, "Get-ScannerSetting", outFilePath, ref path, ref command);
                }
                else if (info.UpdateType == 1 && info.SubType == 6)
                {
                    cmdPath = UtilityScannerConnector.CreateSettingExportCommandFile(info.FileID, modelName, "Get-PushJobSetting", outFilePath, ref path, ref command);
                }
                else if (info.UpdateType == 1 && info.SubType >= 100 && info.SubType < 200)
                {
                    cmdPath = UtilityScannerConnector.CreateSettingExportCommandFile(info.FileID, modelName, UtilityScannerConnector.CreateOperationForLocalizeFile(info.SubType), outFilePath, ref path, ref command);
                }
                else
                {
                    // The unsupported combination is logged at debug level before the exception
                    // marks the export failed.
                    WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile UpdateType = {0}, SubType = {1}"
                        , info.UpdateType, info.SubType), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                    throw new InvalidOperationException();
                }

                WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile Command for Connector = {0}"
                    , command), RALROVAN_LOGTYPE.RALROVANLOG_OPERATION);

                //ScannerConnector.exe実行
                string arguments = string.Format("\"{0}\"", cmdPath);
                // This only logs whether the command file exists; the connector is started either
                // way.
                if (File.Exists(cmdPath) == true)
                {
                    WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile CmdFile exists = {0}"
                                              , cmdPath), RALROVAN_LOGTYPE.RALROVANLOG_OPERATION);
                }
                else
                {
                    WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile CmdFile NOT exists = {0}"
                                              , cmdPath), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                }
                Proc = Process.Start(new ProcessStartInfo { FileName = connectorPath, Arguments = arguments });
                // Waits at most 300000 ms (5 minutes); a process still running after that is
                // killed, and the export is marked as Status 3.
                Proc.WaitForExit(300000);// exprire 5min.
                // `HasExited` distinguishes a normal finish from a timeout after the bounded wait
                // above.
                if (Proc.HasExited == true)
                {
                    // Status 2 is set before the output is checked; a non-zero or missing "result"
                    // turns it into 3.
                    info.Status = (long)LOGSTATUS.DONE;

                    // Without the connector's JSON output the result cannot be judged; the
                    // exception sends control to the catch, which records the failure.
                    if (File.Exists(path) == false)
                    {
                        WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile logFilePath Not exists"), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                        throw new InvalidOperationException();
                    }

                    //JSON解析
                    string jsonString = System.IO.File.ReadAllText(path, System.Text.Encoding.Unicode);
                    JObject jsonData = JObject.Parse(jsonString);

                    // The JObject indexer gives null for a missing key, which leads to the else
                    // branch below.
                    var Jresult = (JValue)jsonData["result"];
                    if (Jresult != null)
                    {
                        //結果確認
                        var result = (long)Jresult.Value;
                        WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile Result = {0}"
                                                  , result), RALROVAN_LOGTYPE.RALROVANLOG_OPERATION);

                        // The export counts as successful only when "result" is 0; any other
                        // number sets the failed status.
                        if (result != 0)
                        {
                            info.Status = (long)LOGSTATUS.FAIELD;

                            // Reading the optional "description" is best-effort: any exception
                            // from it is swallowed so the failed status is still saved below.
                            try
                            {
                                // The pattern match skips the description when it is absent or is
                                // not a simple value, such as an object or an array.
                                if (jsonData["description"] is JValue Jdescription)
                                {
                                    string description = (string)Jdescription.Value;
                                    if (description != null)
                                    {
                                        WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile description = {0}"
                                            , description), RALROVAN_LOGTYPE.RALROVANLOG_OPERATION);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile [result] object dose not exist"), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                        info.Status = (long)LOGSTATUS.FAIELD;
                    }

                    // This is the single write of the final status for a finished process, whether
                    // it ended as done or failed.
                    SaveInfoFile(DataInfoPath, info);
                }
                else
                {
                    // The helper is still running after the timeout, so it is stopped and the
                    // export is marked failed.
                    Proc.Kill();
                    info.Status = (long)LOGSTATUS.FAIELD;
                    SaveInfoFile(DataInfoPath, info);
                    WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile Process NOT Proc.HasExited"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                }
            }
            catch (Exception e)
            {
                WriteLog(string.Format(@"[SMSLIB] DoCreateLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}"
                         , e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                // The record is reloaded from disk because the local `info` in the try block is
                // out of scope here; it is marked failed so that later calls stop reporting "in
                // progress".
                var info = LoadInfoFile(DataInfoPath);
                info.Status = (long)LOGSTATUS.FAIELD;
                SaveInfoFile(DataInfoPath, info);
            }
            finally
            {
                // Both temporary files are removed on every path, success or failure; the exported
                // settings file itself is kept.
                if (File.Exists(cmdPath) == true)
                {
                    File.Delete(cmdPath);
                }
                if (File.Exists(path) == true)
                {
                    File.Delete(path);
                }
                // `Proc` stays null when the failure happens before the process starts, hence the
                // null-conditional dispose.
                Proc?.Dispose();
            }
        }

        //--------------------------------------------------------------------------
        // SettingFile削除
        //--------------------------------------------------------------------------
        public ServiceResult DeleteScannerSettingFile()
        {
            try
            {
                // Deleting needs an existing record; without one the caller gets
                // FileNotFoundException after logging.
                if (!File.Exists(DataInfoPath))
                {
                    throw new FileNotFoundException();
                }
                var info = LoadInfoFile(DataInfoPath);
                // An export in progress cannot be deleted, because the worker still writes the
                // info file and its output.
                if (info.Status == (long)LOGSTATUS.CORECTTING)
                {
                    throw new UnauthorizedAccessException();
                }

                // The exported file is deleted before the info file, because its path is rebuilt
                // from the record; `File.Delete` does not complain if the export file is already
                // gone.
                File.Delete(CreateSettingFilePath(info.FileID, info.SubType));
                File.Delete(DataInfoPath);

                // Result 0 is the only value this method returns; every failure is reported as an
                // exception instead.
                var result = new ServiceResult()
                {
                    Result = 0
                };

                return result;
            }
            catch (Exception e)
            {
                WriteLog(string.Format(@"[SMSLIB] DeleteScannerSettingFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}"
                                         , e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }
        }

        //--------------------------------------------------------------------------
        // SettingInfo取得
        //--------------------------------------------------------------------------
        public UpdateInformation GetSettingInformation()
        {
            // Reports on the most recent export whatever its status, so callers can poll it after
            // `CreateScannerSettingFile` to see when it finishes.
            var result = new UpdateInformation();

            try
            {
                if (!File.Exists(DataInfoPath))
                {
                    throw new FileNotFoundException();
                }
                var info = LoadInfoFile(DataInfoPath);
                // The path is rebuilt from FileID and SubType instead of using the stored
                // FileName. Both give the same name because both come from CreateSettingFileName.
                string filePath = CreateSettingFilePath(info.FileID, info.SubType);
                // While the export is still running or after it failed, the file may be absent;
                // size 0 and empty dates then signal "no file yet" instead of an error.
                if (File.Exists(filePath))
                {
                    var fileInfo = new FileInfo(filePath);
                    result.Size = fileInfo.Length;
                    // Timestamps use the round-trip "O" format, so the local offset and the
                    // fractional seconds are kept.
                    result.createdDate = fileInfo.CreationTime.ToString("O");
                    result.modifiedDate = fileInfo.LastWriteTime.ToString("O");
                }
                else
                {
                    result.Size = 0;
                    result.createdDate = "";
                    result.modifiedDate = "";
                }
                result.FileName = info.FileName;
                result.UpdateType = info.UpdateType;
                // `ContentLength` comes from the stored `DeclaredSize`, not from the file on disk;
                // `Size` is the measured length.
                result.ContentLength = info.DeclaredSize;
                result.FileID = info.FileID;
                // The stored status tells the caller whether the export is in progress, done or
                // failed.
                result.Status = info.Status; 
                result.UpdateType = info.UpdateType;
                result.SubType = info.SubType;
            }
            catch (Exception e)
            {
                WriteLog(string.Format(@"[SMSLIB] GetSettingInformation Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}"
                                         , e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }

            return result;
        }

        //--------------------------------------------------------------------------
        // SettingFile読取
        //--------------------------------------------------------------------------
        public MemoryStream ReadSettingFile(long StartPos, long Length)
        {
            try
            {
                if (!File.Exists(DataInfoPath))
                {
                    throw new System.IO.FileNotFoundException();
                }

                var info = LoadInfoFile(DataInfoPath);

                // Reading is refused while the export is still in progress, so a caller never gets
                // a partly written file.
                if (info.Status == (long)LOGSTATUS.CORECTTING)
                {
                    throw new UnauthorizedAccessException();
                }

                string filePath = CreateSettingFilePath(info.FileID, info.SubType);
                if (!File.Exists(filePath))
                {
                    throw new System.IO.FileNotFoundException();
                }

                var fileInfo = new FileInfo(filePath);
                // The range must end within the file. Length 0 means "read from StartPos to the
                // end of the file".
                if (StartPos > fileInfo.Length
                    || (StartPos + Length > (fileInfo.Length)))
                {
                    // For example, with a 1000-byte file, StartPos 200 with Length 900 is rejected
                    // because 1100 exceeds 1000, while StartPos 200 with Length 800 is accepted.
                    throw new InvalidDataException();
                }

                // FileMode.Open fails if the file was removed between the existence check and
                // here; that error is logged and rethrown like the others.
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    var fileSize = (int)fs.Length;

                    // With Length 0 the read runs to the end, so StartPos 200 on a 1000-byte file
                    // gives readBytes 800; StartPos equal to the file length gives an empty array.
                    var readBytes = Length;
                    if (readBytes == 0)
                    {
                        readBytes = fileSize - StartPos;
                    }

                    // The buffer is sized to exactly the requested range, so the returned stream
                    // holds only those bytes.
                    var data = new byte[readBytes];
                    int p = 0;
                    // 現在地をセットしてから読み込みます
                    fs.Position = StartPos;
                    int n;
                    // `Read` may return fewer bytes than asked, so it loops and advances `p`. The
                    // loop stops when the buffer is full (the count becomes 0) or the stream
                    // reaches its end.
                    while ((n = fs.Read(data, p, ((int)readBytes) - p)) > 0)
                    {
                        p += n;
                    }

                    // The MemoryStream wraps the filled array and starts at position 0, ready for
                    // the caller to read.
                    return new MemoryStream(data);
                }
            }
            catch (Exception e)
            {
                WriteLog(string.Format(@"[SMSLIB] ReadLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}"
                                         , e.HResult.ToString("X8"), e.Message, e.TargetSite.Name, e.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw e;
            }

        }


        //--------------------------------------------------------------------------
        // SettingFile名作成
        //--------------------------------------------------------------------------
        private string CreateNewFileID()
        {
            // The ID is built from local time down to milliseconds.
            var dt = DateTime.Now;
            // Fixed-width fields give an 18-digit ID for four-digit years: 4 for the year, 2 each
            // for month, day, hour, minute and second, and 4 for milliseconds (7 ms becomes
            // "0007"). IDs therefore sort in time order.
            return string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D4}",
                                 dt.Year, dt.Month, dt.Day,
                                 dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        }
        /// <summary>
        /// The extension depends only on SubType, so the same FileID and SubType always produce the
        /// same name; the create, read, info and delete paths all rely on this.
        /// </summary>
        private string CreateSettingFileName(string FileID, long SubType)
        {
            var extension = ".json";
            if (SubType == 6)
            {
                // SubType 6, the push-job export, yields an archive; for example FileID "X" with
                // SubType 6 gives "X.zip", while SubType 4 gives "X.json".
                extension = ".zip";
            }
            return FileID + extension;
        }
        /// <summary>
        /// Plain concatenation works because `DataFolder` always ends with a backslash.
        /// </summary>
        private string CreateSettingFilePath(string FileID, long SubType)
        {
            return DataFolder + CreateSettingFileName(FileID, SubType);
        }

        //--------------------------------------------------------------------------
        // SettingInfoFile保存
        //--------------------------------------------------------------------------
        private void SaveInfoFile(string FilePath, UpdateFileInfo Info)
        {
            // Called by both the caller's thread and the worker thread to write the same info
            // file.
            try
            {
                var serializer = new XmlSerializer(typeof(UpdateFileInfo));
                // `FileMode.Create` replaces any earlier record, so the info file always holds
                // exactly one `UpdateFileInfo`.
                var stream = new FileStream(FilePath, FileMode.Create);
                serializer.Serialize(stream, Info);
                stream.Close();
            }
            catch (Exception e)
            {
                // Errors go to the caller unchanged; the public methods log them.
                throw e;
            }
        }


        //--------------------------------------------------------------------------
        // SettingInfoFile読込
        //--------------------------------------------------------------------------
        private UpdateFileInfo LoadInfoFile(string FilePath)
        {
            try
            {
                // Returns null when the file is absent; the public methods check `File.Exists`
                // before calling, so they do not reach this case.
                if (File.Exists(FilePath))
                {
                    var serializer = new XmlSerializer(typeof(UpdateFileInfo));
                    // Read-only access with `FileShare.Read` lets other readers open the info file
                    // at the same time.
                    using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return (UpdateFileInfo)serializer.Deserialize(stream);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return null;
        }

        /// <summary>
        /// `Directory.CreateDirectory` also creates any missing parent folders and does nothing
        /// when the folder already exists.
        /// </summary>
        protected void CreateDataFolder()
        {
            // 保存用ディレクトリが存在しなかったら作成
            if (!Directory.Exists(DataFolder))
            {
                Directory.CreateDirectory(DataFolder);
            }
        }

    }
}
