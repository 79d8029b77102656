/*
 * Runs the service as separate Mono processes for the whole test collection and gives tests
 * helpers to call it. ServiceFixture starts the UpdateManager program and collects its console
 * lines, then starts mono-service with the built exe and waits until /Log answers. xUnit shares
 * one fixture across every class in the service collection. Each ServiceTest constructor calls
 * Clear, so every test begins with emptied data folders, no MIB data and the default
 * AppConfig.xml. Tests then call Send, Json and WaitDone against BaseAddress, and InstallScanner
 * to supply MIB data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ScannerManagementService.Tests
{
    /// <summary>
    /// Starts the built service as the README does (mono-service, MONO_IOMAP=all, its output folder
    /// as working directory) with the update manager stand-in, once per run, and stops both at the end.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string SmsFolder = "/usr/share/Selnevel Electronics/SMS/";
        public const string DriverLogFolder = "/usr/share/Selnevel Electronics/Scanner drivers/log/";
        /// <summary>
        /// Goes four levels up from the test output folder, for example from tests/bin/Debug/net48/
        /// to the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
        /// <summary>
        /// The output folder's parent name, for example Debug, picks the matching service and
        /// UpdateManager builds.
        /// </summary>
        public static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static readonly string ServiceFolder = Path.Combine(Root, "ScannerManagementService/bin", Configuration, "net48/");

        public readonly string BaseAddress;
        public readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Filled from the process output thread, so readers must lock it, as UpdateTests does.
        /// </summary>
        public readonly List<string> UpdateManagerOutput = new List<string>();
        private readonly Process m_Service;
        private readonly Process m_UpdateManager;
        /// <summary>
        /// A unique lock file per run for the mono-service -l option, deleted again in Dispose.
        /// </summary>
        private readonly string m_LockFile = Path.Combine(Path.GetTempPath(), "sms-tests-" + Guid.NewGuid() + ".lock");

        public ServiceFixture()
        {
            XmlDocument config = new XmlDocument();
            config.Load(ServiceFolder + "ScannerManagementService.exe.config");
            // The address comes from the service's own config, and the trailing slash is trimmed
            // because test paths start with /.
            BaseAddress = config.SelectSingleNode("//appSettings/add[@key='BaseAddress']/@value").Value.TrimEnd('/');
            WriteAppConfig();

            // UpdateManager starts first so its pipe is already listening when an upload finishes.
            m_UpdateManager = Start("mono", Quote(Path.Combine(Root, "stubs/UpdateManager/bin", Configuration, "net48/UpdateManager.exe")));
            m_UpdateManager.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (UpdateManagerOutput) UpdateManagerOutput.Add(e.Data); };
            m_UpdateManager.BeginOutputReadLine();

            m_Service = Start("mono-service", string.Format("--no-daemon -l:{0} -d:{1} {2}", Quote(m_LockFile), Quote(ServiceFolder), Quote(ServiceFolder + "ScannerManagementService.exe")));
            // Polls /Log up to 120 times, 250 ms apart, about 30 seconds in all. A refused
            // connection surfaces from .Result as AggregateException and is retried.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (Client.GetAsync(BaseAddress + "/Log").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(250);
            }
            throw new InvalidOperationException("the service did not answer at " + BaseAddress);
        }

        private static Process Start(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets Mono map backslash separators and mismatched letter case in file
            // paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static string Quote(string s)
        {
            // Quoting keeps paths that contain spaces as one argument.
            return "\"" + s + "\"";
        }

        /// <summary>AppConfig.xml beside the service exe; a low free-space floor keeps uploads possible on a small disk.</summary>
        public static void WriteAppConfig(string settings = "<MaxFreeSpaceSize>1048576</MaxFreeSpaceSize>")
        {
            File.WriteAllText(ServiceFolder + "AppConfig.xml", "<Appconfig>" + settings + "</Appconfig>");
        }

        /// <summary>Saves an info file as the service does, e.g. one that says a build is running.</summary>
        public static void SaveInfo<T>(string path, T info)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                new XmlSerializer(typeof(T)).Serialize(file, info);
            }
        }

        /// <summary>Clears the data folders the tests use.</summary>
        public void Clear()
        {
            // Deletes whole folders the service fills; SmsFolder itself is kept, or recreated if
            // missing.
            foreach (string folder in new[] { SmsFolder + "Maintenance", SmsFolder + "UpDate", SmsFolder + "ScannerInfo", DriverLogFolder })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(SmsFolder);
            // Without this file the service sees no scanner, so tests that need one call
            // InstallScanner.
            File.Delete(SmsFolder + "ScannerMIBData.xml");
            // Restores the default settings after tests that wrote their own limits.
            WriteAppConfig();
        }

        public void Dispose()
        {
            // SIGTERM runs OnStop, which closes the host.
            Process.Start("kill", "-TERM " + m_Service.Id).WaitForExit();
            // Gives the service up to 20 seconds to stop. UpdateManager loops forever, so it is
            // killed outright.
            m_Service.WaitForExit(20000);
            m_UpdateManager.Kill();
            File.Delete(m_LockFile);
            File.Delete(ServiceFolder + "AppConfig.xml");
        }
    }

    /// <summary>
    /// xUnit creates one ServiceFixture for all classes in this collection and does not run them in
    /// parallel, which the shared folders and single service need.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    [Collection("service")]
    public abstract class ServiceTest
    {
        protected readonly ServiceFixture Service;

        protected ServiceTest(ServiceFixture service)
        {
            Service = service;
            // xUnit builds a new test class instance for each test, so this clears the folders
            // before every test.
            Service.Clear();
        }

        protected HttpResponseMessage Send(HttpMethod method, string path, byte[] body = null, string contentType = "application/json", params string[] headers)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, Service.BaseAddress + path);
            // Only PUT and POST carry a body, and a null body becomes empty content so a
            // Content-Type can still be sent.
            if (method == HttpMethod.Put || method == HttpMethod.Post)
            {
                request.Content = new ByteArrayContent(body ?? new byte[0]);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            // Extra headers come as name and value pairs. A name the request headers reject, such
            // as Content-Range, is added to the content headers instead.
            for (int i = 0; i < headers.Length; i += 2)
            {
                if (!request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]))
                    request.Content.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            }
            return Service.Client.SendAsync(request).Result;
        }

        protected JObject Json(HttpMethod method, string path, byte[] body = null, string contentType = "application/json")
        {
            HttpResponseMessage response = Send(method, path, body, contentType);
            // Fails the test on any status other than 200 before parsing, so callers that expect
            // an error use Send instead.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Polls a status reply until it says 2 (ready) or 3 (failed).</summary>
        protected JObject WaitDone(string path)
        {
            // Waits about 30 seconds at most: 120 polls, 250 ms apart.
            for (int i = 0; i < 120; i++)
            {
                JObject reply = Json(HttpMethod.Get, path);
                if ((long)reply["Status"] >= 2) return reply;
                Thread.Sleep(250);
            }
            throw new TimeoutException(path);
        }

        /// <summary>The stand-in scanner's MIB data from stubs/.</summary>
        protected static string StandInMib
        {
            // The file is read again on each call, so a test may edit the returned text without
            // affecting others.
            get { return File.ReadAllText(ServiceFixture.Root + "stubs/ScannerMIBData.xml"); }
        }

        protected static void InstallScanner(string mib = null)
        {
            // A null argument installs the unmodified MIB data.
            File.WriteAllText(ServiceFixture.SmsFolder + "ScannerMIBData.xml", mib ?? StandInMib);
        }
    }
}
