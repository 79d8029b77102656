/*
 * Drives the service's /Info endpoints over HTTP against the shared running service. It covers
 * reading scanner MIB data as JSON or XML, and exporting scanner settings through the
 * ScannerConnector program into the ScannerInfo folder. Each test starts from folders emptied by
 * the ServiceTest constructor and installs MIB data when it needs a scanner. Export starts an
 * export and waits until its status ends. As the tests check, Status 1 means running, 2 ready and
 * 3 failed, and the ScannerInfo.xml info file decides whether file requests are allowed.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using ScannerManagementServiceLibrary;
using Xunit;

namespace ScannerManagementService.Tests
{
    public class InfoTests : ServiceTest
    {
        /// <summary>
        /// All export files and the ScannerInfo.xml info file live here, and tests read exported
        /// bytes straight from this folder to compare them with what the service reports.
        /// </summary>
        private const string ExportFolder = ServiceFixture.SmsFolder + "ScannerInfo/";

        public InfoTests(ServiceFixture service) : base(service)
        {
        }

        /// <summary>
        /// Requires the immediate answer to be Status 1, then polls /Info/Scanner until it reaches
        /// 2 or 3 and returns that final status object, which holds FileID, FileName and Size.
        /// </summary>
        private JObject Export(long type, long subType)
        {
            Assert.Equal(1L, (long)Json(HttpMethod.Put, "/Info/Scanner?Type=" + type + "&SubType=" + subType)["Status"]);
            return WaitDone("/Info/Scanner");
        }

        [Fact]
        public void GetInfoReadsScannerMibData()
        {
            InstallScanner();
            JObject info = Json(HttpMethod.Get, "/Info");

            // These values must match the MIB file under stubs, so editing that file means editing
            // these expectations.
            Assert.Equal("1.2.0", (string)info["ceSystemInfo"]["ceModuleVersion"]);
            Assert.Equal(3L, (long)info["ceSystemInfo"]["ceNotifyErrorCategory"]);
            JToken device = info["ceDeviceInfo"];
            Assert.Equal("SV-9000", (string)device["ceDvInfoDeviceName"]);
            Assert.Equal("3.04", (string)device["ceDvInfofirmVersion"]);
            Assert.Equal(15230L, (long)device["ceDvInfoScanCount"]);
            Assert.Equal("E021", (string)device["ErrorHistory"][0]["Value"]);
            Assert.Equal(new[] { 42L, 7L }, device["ScanHistory"].Select(s => (long)s["ImageCount"]));
            Assert.Equal("Firmware", (string)device["UpdateHistory"][0]["Name"]);
            Assert.Equal("BarcodePlugin", (string)info["ceDRScannerInfo"]["Plugins"][0]["Name"]);

            // An Accept header of application/xml switches the same reply to XML, and the serial
            // number is checked only there.
            HttpResponseMessage xml = Send(HttpMethod.Get, "/Info", null, null, "Accept", "application/xml");
            Assert.Contains("<ceDvInfoSerialNumber>SV9K000123</ceDvInfoSerialNumber>", xml.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void GetInfoWithoutMibDataAnswersDefaults()
        {
            // Clear deleted ScannerMIBData.xml and nothing installs it, so these are the answers
            // with no MIB data: an empty name, device type 1 and connect trap 2.
            JObject info = Json(HttpMethod.Get, "/Info");
            Assert.Equal("", (string)info["ceDeviceInfo"]["ceDvInfoDeviceName"]);
            Assert.Equal(1L, (long)info["ceDeviceInfo"]["ceDvInfoDeviceType"]);
            Assert.Equal(2L, (long)info["ceSystemInfo"]["ceEnableConnectTrap"]);
        }

        [Fact]
        public void GetInfoLeavesBadCounterAtDefaultAndLogsIt()
        {
            // Replacing 15230 with many makes only the scan counter unparseable. That field must
            // fall back to 0, the roller counter 4120 must still be read, and the failure must be
            // written to SMS.log in the driver log folder.
            InstallScanner(StandInMib.Replace(">15230<", ">many<"));
            JObject info = Json(HttpMethod.Get, "/Info");

            Assert.Equal(0L, (long)info["ceDeviceInfo"]["ceDvInfoScanCount"]);
            Assert.Equal(4120L, (long)info["ceDeviceInfo"]["ceDvInfoRollerCount"]);
            Assert.Contains("ceDvInfoScanCount InnerText = many", File.ReadAllText(ServiceFixture.DriverLogFolder + "SMS.log"));
        }

        /// <summary>
        /// Each row pairs a SubType with the file ScannerConnector writes: 4 gives JSON for
        /// Get-ScannerSetting, 6 gives a zip for Get-PushJobSetting and 113 gives JSON for
        /// Get-Localize-zh-CN.
        /// </summary>
        [Theory]
        [InlineData(4, ".json", "Get-ScannerSetting")]
        [InlineData(6, ".zip", "Get-PushJobSetting")]
        [InlineData(113, ".json", "Get-Localize-zh-CN")]
        public void CreateScannerSettingFileExportsThroughConnector(long subType, string extension, string operation)
        {
            InstallScanner();
            JObject status = Export(1, subType);

            Assert.Equal(2L, (long)status["Status"]);
            Assert.Equal(status["FileID"] + extension, (string)status["FileName"]);
            byte[] file = File.ReadAllBytes(ExportFolder + status["FileName"]);
            Assert.Equal((long)status["Size"], file.Length);
            // Only JSON exports are searched for the operation name, because ScannerConnector
            // writes the model and operation as plain text there, while zip content is compressed.
            if (extension == ".json")
            {
                Assert.Contains(operation, File.ReadAllText(ExportFolder + status["FileName"]));
            }
        }

        [Fact]
        public void CreateScannerSettingFileFailsForUnsupportedPairOrModel()
        {
            InstallScanner();
            // SubType 9 with Type 1 must end in Status 3. Changing the device name to XX-1 must
            // fail as well, even with the supported SubType 4.
            Assert.Equal(3L, (long)Export(1, 9)["Status"]);

            InstallScanner(StandInMib.Replace(">SV-9000<", ">XX-1<"));
            Assert.Equal(3L, (long)Export(1, 4)["Status"]);
        }

        [Fact]
        public void GetScannerSettingFileNamesTheExport()
        {
            InstallScanner();
            // A finished log archive also exists, so the reply checked below must be the scanner
            // export and not that archive.
            Json(HttpMethod.Put, "/Log/File");
            WaitDone("/Log");
            JObject status = Export(1, 4);

            HttpResponseMessage file = Send(HttpMethod.Get, "/Info/Scanner/File");
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            Assert.Equal(File.ReadAllBytes(ExportFolder + status["FileName"]), file.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal("attachment; filename=" + status["FileName"], file.Content.Headers.GetValues("Content-Disposition").Single());
            // Without Range, the whole file comes back with Content-Range 0-(Size-1)/Size, for
            // example 0-99/100 for a 100-byte export.
            Assert.Equal("0-" + ((long)status["Size"] - 1) + "/" + status["Size"], file.Content.Headers.GetValues("Content-Range").Single());

            // Range ends are inclusive, so bytes=2-12 asks for 11 bytes and the reply echoes
            // 2-12/Size.
            HttpResponseMessage part = Send(HttpMethod.Get, "/Info/Scanner/File", null, null, "Range", "bytes=2-12");
            Assert.Equal("2-12/" + status["Size"], part.Content.Headers.GetValues("Content-Range").Single());
            Assert.Equal(11, part.Content.ReadAsByteArrayAsync().Result.Length);

            // an open range resumes to the end; a range past the end is refused, not zero-filled
            byte[] whole = File.ReadAllBytes(ExportFolder + status["FileName"]);
            Assert.Equal(whole.Skip(5).ToArray(), Send(HttpMethod.Get, "/Info/Scanner/File", null, null, "Range", "bytes=5-").Content.ReadAsByteArrayAsync().Result);
            Assert.False(Send(HttpMethod.Get, "/Info/Scanner/File", null, null, "Range", "bytes=" + (whole.Length - 5) + "-" + (whole.Length + 5)).IsSuccessStatusCode);
        }

        [Fact]
        public void GetScannerSettingFileWithoutExportAnswersNotFound()
        {
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/Info/Scanner/File").StatusCode);
        }

        [Fact]
        public void NewExportRemovesPreviousExportOfAnotherKind()
        {
            InstallScanner();
            // A zip export (SubType 6) is followed by a JSON export (SubType 4).
            string zip = (string)Export(1, 6)["FileName"];
            string json = (string)Export(1, 4)["FileName"];

            Assert.False(File.Exists(ExportFolder + zip));
            // Ordinal sorting puts the digit-leading export name before ScannerInfo.xml, and
            // exactly these two files may remain.
            Assert.Equal(new[] { ExportFolder + json, ExportFolder + "ScannerInfo.xml" }, Directory.GetFiles(ExportFolder).OrderBy(f => f, System.StringComparer.Ordinal));
        }

        [Fact]
        public void DeleteScannerSettingFileRemovesExport()
        {
            InstallScanner();
            string name = (string)Export(1, 4)["FileName"];

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "/Info/Scanner").StatusCode);
            Assert.False(File.Exists(ExportFolder + name));
            Assert.False(File.Exists(ExportFolder + "ScannerInfo.xml"));
            // A second delete finds nothing and answers NotFound.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "/Info/Scanner").StatusCode);
        }

        [Fact]
        public void ExportWhileRunningIsForbidden()
        {
            // An info file saved with Status 1 makes the service treat an export as running. No
            // export process is started, yet GET and DELETE must both answer Forbidden.
            ServiceFixture.SaveInfo(ExportFolder + "ScannerInfo.xml", new UpdateFileInfo { FileID = "202601010000000000", FileName = "202601010000000000.json", Status = 1, UpdateType = 1, SubType = 4 });

            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "/Info/Scanner/File").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Delete, "/Info/Scanner").StatusCode);
        }
    }
}
