/*
 * Covers uploading update packages through /Update: single PUT uploads, resumable uploads created
 * by POST and filled by PUT chunks with Content-Range, listing, lookup and deletion. Stored
 * packages land in the UpDate folder as FileID plus .zip or .exe, beside a FileID.xml info file.
 * When a package reaches Status 2, the UpdateManager process must receive a notice over its pipe.
 * That process prints the message id and FileID, and the tests look for that line in the output
 * the fixture collects. Limits come from AppConfig.xml, which tests rewrite while the service
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ScannerManagementService.Tests
{
    public class UpdateTests : ServiceTest
    {
        private const string UpdateFolder = ServiceFixture.SmsFolder + "UpDate/";

        public UpdateTests(ServiceFixture service) : base(service)
        {
        }

        private static byte[] Bytes(int count)
        {
            byte[] data = new byte[count];
            // Seeding with the count makes equal sizes give equal bytes on every run, so failures
            // repeat.
            new Random(count).NextBytes(data);
            return data;
        }

        private void AssertManagerTold(string fileID)
        {
            // Waits up to about 10 seconds, 40 polls 250 ms apart, because the notice arrives
            // asynchronously.
            for (int i = 0; i < 40 && !Told(fileID); i++) Thread.Sleep(250);
            Assert.True(Told(fileID), "the update manager was not told " + fileID);
        }

        private bool Told(string fileID)
        {
            // UpdateManager prints the message id as 0x plus eight hex digits, then the FileID,
            // and 0x00008001 is the id these tests expect.
            lock (Service.UpdateManagerOutput) return Service.UpdateManagerOutput.Contains("0x00008001 " + fileID);
        }

        private JObject CreateChunked(long length, long subType)
        {
            // Declares Length, Type 2, SubType and a zip content type in XML; no package bytes are
            // sent yet.
            string body = "<UpdateFileInformation><Length>" + length + "</Length><Type>2</Type><SubType>" + subType + "</SubType><ContentType>application/zip</ContentType></UpdateFileInformation>";
            HttpResponseMessage response = Send(HttpMethod.Post, "/Update/resumable", Encoding.UTF8.GetBytes(body), "application/xml");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            JObject info = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // The Location header must name the resource that takes the chunks for this FileID.
            Assert.Equal(Service.BaseAddress + "/Update/resumable/" + info["FileID"], response.Headers.GetValues("Location").Single());
            return info;
        }

        private HttpResponseMessage PutChunk(string fileID, byte[] data, int start, int count, int total)
        {
            // The Content-Range end is inclusive, so start 1000 with count 2000 gives
            // 1000-2999/3000.
            return Send(HttpMethod.Put, "/Update/resumable/" + fileID, data.Skip(start).Take(count).ToArray(), "application/zip",
                "Content-Range", start + "-" + (start + count - 1) + "/" + total);
        }

        [Fact]
        public void CreateUpdateFileStoresPackageAndTellsManager()
        {
            // A 3 MiB body must be stored unchanged and reach Status 2 in the same reply.
            byte[] data = Bytes(3 * 1024 * 1024);
            JObject info = Json(HttpMethod.Put, "/Update?Type=2&SubType=5", data, "application/zip");
            string fileID = (string)info["FileID"];

            Assert.Equal(2L, (long)info["Status"]);
            Assert.Equal(5L, (long)info["SubType"]);
            Assert.Equal(data, File.ReadAllBytes(UpdateFolder + fileID + ".zip"));
            Assert.True(File.Exists(UpdateFolder + fileID + ".xml"));
            AssertManagerTold(fileID);

            // Type 1 with application/octet-stream is stored with the .exe extension instead of
            // .zip.
            JObject exe = Json(HttpMethod.Put, "/Update?Type=1&SubType=0", Bytes(10), "application/octet-stream");
            Assert.Equal(exe["FileID"] + ".exe", (string)exe["FileName"]);
        }

        [Fact]
        public void CreateUpdateFileRefusesPastLimits()
        {
            // MaxUploadCount 1 lets one package in, while the free-space floor stays at 1 MiB, so
            // only the count can refuse the second.
            ServiceFixture.WriteAppConfig("<MaxFreeSpaceSize>1048576</MaxFreeSpaceSize><MaxUploadCount>1</MaxUploadCount>");
            Json(HttpMethod.Put, "/Update?Type=2&SubType=0", Bytes(100), "application/zip");

            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Put, "/Update?Type=2&SubType=0", Bytes(100), "application/zip").StatusCode);
            Assert.Single(Directory.GetFiles(UpdateFolder, "*.zip"));

            // A floor of long.MaxValue bytes can never be met, so the upload must fail on free
            // space and still leave one zip.
            ServiceFixture.WriteAppConfig("<MaxFreeSpaceSize>" + long.MaxValue + "</MaxFreeSpaceSize>");
            Assert.False(Send(HttpMethod.Put, "/Update?Type=2&SubType=0", Bytes(100), "application/zip").IsSuccessStatusCode);
            Assert.Single(Directory.GetFiles(UpdateFolder, "*.zip"));
        }

        [Fact]
        public void CreateChunkedUpdateFileFromXmlOrJson()
        {
            JObject xml = CreateChunked(3000, 3);
            Assert.Equal(1L, (long)xml["Status"]);
            Assert.Equal(3000L, (long)xml["ContentLength"]);
            // Creation only reserves the file: it exists with length 0, at Status 1, until chunks
            // arrive.
            Assert.Equal(0L, new FileInfo(UpdateFolder + xml["FileID"] + ".zip").Length);

            byte[] json = Encoding.UTF8.GetBytes("{\"Length\":10,\"Type\":1,\"SubType\":2,\"ContentType\":\"application/octet-stream\"}");
            JObject exe = Json(HttpMethod.Post, "/Update/resumable", json, "application/json");
            Assert.Equal(exe["FileID"] + ".exe", (string)exe["FileName"]);
            Assert.Equal(2L, (long)exe["SubType"]);

            // without ContentType the package is a .zip
            JObject zip = Json(HttpMethod.Post, "/Update/resumable", Encoding.UTF8.GetBytes("{\"Length\":10,\"Type\":1,\"SubType\":2}"), "application/json");
            Assert.Equal(zip["FileID"] + ".zip", (string)zip["FileName"]);
        }

        [Fact]
        public void CreateChunkedUpdateFileRefusesZeroLength()
        {
            // The folder is made first so GetFiles can confirm it stays empty.
            Directory.CreateDirectory(UpdateFolder);
            byte[] body = Encoding.UTF8.GetBytes("<UpdateFileInformation><Length>0</Length><ContentType>application/zip</ContentType></UpdateFileInformation>");
            // A Length of 0 must be refused without creating any file.
            Assert.False(Send(HttpMethod.Post, "/Update/resumable", body, "application/xml").IsSuccessStatusCode);
            Assert.Empty(Directory.GetFiles(UpdateFolder));
        }

        [Fact]
        public void UploadUpdateFileWritesChunksUntilDeclaredSize()
        {
            byte[] data = Bytes(3000);
            string fileID = (string)CreateChunked(data.Length, 7)["FileID"];

            JObject first = JObject.Parse(PutChunk(fileID, data, 0, 1000, 3000).Content.ReadAsStringAsync().Result);
            // After 1000 of 3000 bytes the upload is still at Status 1, and the manager has not
            // been told.
            Assert.Equal(1L, (long)first["Status"]);
            Assert.Equal(7L, (long)first["SubType"]);
            Assert.False(Told(fileID));

            // The remaining 2000 bytes complete the declared size, which moves Status to 2 and
            // sends the notice.
            JObject last = JObject.Parse(PutChunk(fileID, data, 1000, 2000, 3000).Content.ReadAsStringAsync().Result);
            Assert.Equal(2L, (long)last["Status"]);
            Assert.Equal(data, File.ReadAllBytes(UpdateFolder + fileID + ".zip"));
            AssertManagerTold(fileID);
        }

        [Fact]
        public void UploadUpdateFileRefusesOtherTotal()
        {
            string fileID = (string)CreateChunked(3000, 0)["FileID"];

            // A total of 4000 disagrees with the declared 3000, so the chunk is refused and
            // nothing is written.
            Assert.False(PutChunk(fileID, Bytes(1000), 0, 1000, 4000).IsSuccessStatusCode);
            Assert.Equal(0L, new FileInfo(UpdateFolder + fileID + ".zip").Length);
        }

        [Fact]
        public void ListAndInformationKeepSubType()
        {
            string single = (string)Json(HttpMethod.Put, "/Update?Type=2&SubType=5", Bytes(100), "application/zip")["FileID"];
            // A resumable upload still waiting for data is listed too, with its SubType 9.
            string chunked = (string)CreateChunked(50, 9)["FileID"];

            JArray list = (JArray)Json(HttpMethod.Get, "/Update")["FileInfos"];
            Assert.Equal(2, list.Count);
            Assert.Equal(5L, (long)list.Single(f => (string)f["FileID"] == single)["SubType"]);
            Assert.Equal(9L, (long)list.Single(f => (string)f["FileID"] == chunked)["SubType"]);

            JObject info = Json(HttpMethod.Get, "/Update/" + single);
            Assert.Equal(5L, (long)info["SubType"]);
            // Size is the stored byte count, 100 here.
            Assert.Equal(100L, (long)info["Size"]);
        }

        [Fact]
        public void GetUpdateFileInformationOfUnknownIdAnswersNotFound()
        {
            // A well-formed FileID that names no package answers NotFound.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/Update/201301010000000000").StatusCode);
        }

        [Fact]
        public void DeleteUpdateFileRemovesPackageButNotWhileUploading()
        {
            string done = (string)Json(HttpMethod.Put, "/Update?Type=2&SubType=0", Bytes(100), "application/zip")["FileID"];
            string uploading = (string)CreateChunked(100, 0)["FileID"];

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "/Update/" + done).StatusCode);
            Assert.False(File.Exists(UpdateFolder + done + ".zip"));
            Assert.False(File.Exists(UpdateFolder + done + ".xml"));

            // A resumable upload still at Status 1 cannot be deleted, and its file stays.
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Delete, "/Update/" + uploading).StatusCode);
            Assert.True(File.Exists(UpdateFolder + uploading + ".zip"));
        }
    }
}
