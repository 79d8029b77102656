/*
 * Exercises the /Log endpoints and the TraceLog class: reading log status and level, building a
 * zip archive of service, driver and scanner logs, downloading it whole or by byte range, and
 * deleting it. The archive is built in the background. A test starts it with PUT /Log/File, sees
 * Status 1, then polls /Log with WaitDone until Status 2. LogFileInfo.xml under Maintenance holds
 * that status, so writing it by hand with Status 1 puts the service in the building state. The
 * last test calls TraceLog directly in the test process, not through HTTP.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using ScannerManagementServiceLibrary;
using Xunit;

namespace ScannerManagementService.Tests
{
    public class LogTests : ServiceTest
    {
        public LogTests(ServiceFixture service) : base(service)
        {
        }

        [Fact]
        public void GetLogAnswersJsonAndXml()
        {
            JObject log = Json(HttpMethod.Get, "/Log");
            // With no archive built, the status is 0 and the file name is an empty string, not
            // absent.
            Assert.Equal(0L, (long)log["Status"]);
            Assert.Equal("", (string)log["FileName"]);

            HttpResponseMessage xml = Send(HttpMethod.Get, "/Log", null, null, "Accept", "application/xml");
            Assert.Equal("application/xml", xml.Content.Headers.ContentType.MediaType);
            Assert.Contains("<LogInformation", xml.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SetLogTypeIsReadBack()
        {
            // PUT answers the new level at once, and both GET /Log/Type and the LogType field of
            // GET /Log must read it back.
            Assert.Equal(1L, (long)Json(HttpMethod.Put, "/Log/Type?ID=1")["LogType"]);
            Assert.Equal(1L, (long)Json(HttpMethod.Get, "/Log/Type")["LogType"]);
            Assert.Equal(2L, (long)Json(HttpMethod.Put, "/Log/Type?ID=2")["LogType"]);
            Assert.Equal(2L, (long)Json(HttpMethod.Get, "/Log/Type")["LogType"]);
            Assert.Equal(2L, (long)Json(HttpMethod.Get, "/Log")["LogType"]);
        }

        [Fact]
        public void SetLogTypeRefusesUnknownLevel()
        {
            // Level 7 is not a known level and must be refused with BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "/Log/Type?ID=7").StatusCode);
        }

        [Fact]
        public void CreateLogFileBuildsArchiveWithScannerLog()
        {
            InstallScanner();
            // A file in the SMS folder root must be collected into the archive. Clear does not
            // remove root files, so the finally block deletes it.
            File.WriteAllText(ServiceFixture.SmsFolder + "SMSData.txt", "sms data");
            try
            {
                Assert.Equal(1L, (long)Json(HttpMethod.Put, "/Log/File")["Status"]);
                JObject log = WaitDone("/Log");
                Assert.Equal(2L, (long)log["Status"]);
                Assert.NotEqual("", (string)log["TimeCreated"]);

                HttpResponseMessage file = Send(HttpMethod.Get, "/Log/File");
                Assert.Equal(HttpStatusCode.OK, file.StatusCode);
                byte[] zip = file.Content.ReadAsByteArrayAsync().Result;
                // The downloaded body length must equal the Size in the status reply.
                Assert.Equal((long)log["Size"], zip.Length);
                Assert.Equal("attachment; filename=" + (string)log["FileName"], file.Content.Headers.GetValues("Content-Disposition").Single());
                string[] names = new ZipArchive(new MemoryStream(zip)).Entries.Select(e => e.Name).ToArray();
                Assert.Contains("SMSData.txt", names);
                Assert.Contains("ScannerMIBData.xml", names);
                // The scanner log entry is prefixed with the device name SV-9000 from the
                // installed MIB data.
                Assert.Contains(names, n => n.StartsWith("SV-9000_ScannerLog_"));
                // the copies made for the archive are removed again
                Assert.False(File.Exists(ServiceFixture.DriverLogFolder + "SMSData.txt"));
            }
            finally
            {
                File.Delete(ServiceFixture.SmsFolder + "SMSData.txt");
            }
        }

        [Fact]
        public void CreateLogFileRightAfterReadyBuildsAgain()
        {
            // Many copies keep the worker busy removing them after it has saved status 2; the info
            // file is watched directly so the next request comes inside that window.
            string many = ServiceFixture.SmsFolder + "Many/";
            // Clear does not remove this folder, so the finally block does.
            Directory.CreateDirectory(many);
            for (int i = 0; i < 2000; i++) File.WriteAllText(many + i + ".txt", "x");
            try
            {
                Json(HttpMethod.Put, "/Log/File");
                string info = ServiceFixture.SmsFolder + "Maintenance/LogFileInfo.xml";
                // Busy-waits without sleeping, for up to a million reads, so the second request
                // goes out as soon as Status 2 appears.
                for (int i = 0; i < 1000000 && !File.ReadAllText(info).Contains("<Status>2</Status>"); i++) { }

                // The second build must be accepted as running (Status 1), not refused or answered
                // with the earlier ready status.
                Assert.Equal(1L, (long)Json(HttpMethod.Put, "/Log/File")["Status"]);
                Assert.Equal(2L, (long)WaitDone("/Log")["Status"]);
            }
            finally
            {
                Directory.Delete(many, true);
            }
        }

        [Fact]
        public void CreateLogFileWithoutScannerStillBuildsArchive()
        {
            Json(HttpMethod.Put, "/Log/File");
            Assert.Equal(2L, (long)WaitDone("/Log")["Status"]);
            byte[] zip = Send(HttpMethod.Get, "/Log/File").Content.ReadAsByteArrayAsync().Result;
            // With no MIB data installed, the archive is still built but holds no _ScannerLog_
            // entry.
            Assert.DoesNotContain(new ZipArchive(new MemoryStream(zip)).Entries, e => e.Name.Contains("_ScannerLog_"));
        }

        [Fact]
        public void GetLogFileWithRangeReturnsThatPart()
        {
            Json(HttpMethod.Put, "/Log/File");
            JObject log = WaitDone("/Log");
            byte[] whole = Send(HttpMethod.Get, "/Log/File").Content.ReadAsByteArrayAsync().Result;

            HttpResponseMessage part = Send(HttpMethod.Get, "/Log/File", null, null, "Range", "bytes=10-50");
            // bytes=10-50 is inclusive, so the reply is 41 bytes starting at offset 10.
            Assert.Equal(whole.Skip(10).Take(41).ToArray(), part.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal("10-50/" + (long)log["Size"], part.Content.Headers.GetValues("Content-Range").Single());

            // an open range resumes to the end; a range past the end is refused, not zero-filled
            HttpResponseMessage rest = Send(HttpMethod.Get, "/Log/File", null, null, "Range", "bytes=100-");
            Assert.Equal(whole.Skip(100).ToArray(), rest.Content.ReadAsByteArrayAsync().Result);
            // The reported end is the last byte index, for example 100-999/1000 for a 1000-byte
            // archive.
            Assert.Equal("100-" + (whole.Length - 1) + "/" + whole.Length, rest.Content.Headers.GetValues("Content-Range").Single());
            Assert.False(Send(HttpMethod.Get, "/Log/File", null, null, "Range", "bytes=" + (whole.Length - 10) + "-" + (whole.Length + 20)).IsSuccessStatusCode);
        }

        [Fact]
        public void DeleteLogFileRemovesArchiveThenAnswersNotFound()
        {
            Json(HttpMethod.Put, "/Log/File");
            string name = (string)WaitDone("/Log")["FileName"];

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "/Log/File").StatusCode);
            Assert.False(File.Exists(ServiceFixture.SmsFolder + "Maintenance/" + name));
            // After deletion the status drops back to 0, as if nothing had been built.
            Assert.Equal(0L, (long)Json(HttpMethod.Get, "/Log")["Status"]);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "/Log/File").StatusCode);
        }

        [Fact]
        public void GetLogFileWithoutArchiveAnswersNotFound()
        {
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/Log/File").StatusCode);
        }

        [Fact]
        public void LogFileWhileBuildingIsForbidden()
        {
            // A hand-written info file with Status 1 puts the service in the building state
            // without starting a build, so download and delete must both answer Forbidden.
            ServiceFixture.SaveInfo(ServiceFixture.SmsFolder + "Maintenance/LogFileInfo.xml", new LogFileInfo { FileID = "202601010000000000", FileName = "202601010000000000.zip", Status = 1 });

            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "/Log/File").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Delete, "/Log/File").StatusCode);
        }

        [Fact]
        public void TraceLogAppendsLinesUntilDisabled()
        {
            // SMSLog is made by the installation, like the rest of the SMS folder.
            string path = ServiceFixture.SmsFolder + "SMSLog/trace-test.log";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Removes output from earlier runs so the line count below covers only this test;
            // File.Delete does nothing when the file is missing.
            File.Delete(path);
            TraceLog trace = TraceLog.Instance;

            Assert.True(trace.EnableTrace("trace-test.log"));
            Assert.True(trace.WriteLog("first line"));
            Assert.True(trace.ErrorLog("bad thing"));
            try
            {
                throw new InvalidOperationException("broken");
            }
            catch (Exception e)
            {
                // Together with the two lines above, the file must hold exactly 8 lines, so Error
                // writes 6 lines for one exception.
                trace.Error(e);
            }
            trace.DisableTrace();
            // After DisableTrace, WriteLog returns false and adds no line.
            Assert.False(trace.WriteLog("not written"));

            string[] lines = File.ReadAllLines(path);
            Assert.Equal(8, lines.Length);
            // Each line starts with a yyyy/MM/dd HH:mm:ss.fff timestamp and an eight-digit
            // hexadecimal field in brackets, then the message.
            Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[[0-9A-F]{8}\] first line$", lines[0]);
            // ErrorLog prefixes its message with !!!ERROR!!!.
            Assert.EndsWith("] !!!ERROR!!!bad thing", lines[1]);
            // The fourth and fifth lines carry the exception type and message after fixed, padded
            // labels.
            Assert.EndsWith("Exception   : System.InvalidOperationException", lines[3]);
            Assert.EndsWith("Massage     : broken", lines[4]);
        }
    }
}
