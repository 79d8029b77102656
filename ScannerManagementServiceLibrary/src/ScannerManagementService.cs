/*
 * A WCF REST endpoint that exposes log files, uploaded update files, and scanner information and
 * setting files over HTTP, handing each request to a worker object and turning the result into a
 * response stream. Most operations follow the same path: call a worker, pick JSON or XML from the
 * Accept header with CheckFormat, set the Content-Type from the same index, and serialize the
 * result with ReturnValueEncoder. The log and update workers are held in fields and shared by
 * every request, while a new MIBServiceWorker is built for each scanner call and handed the shared
 * log as its TraceLog. Failures are written to that log, then either turned into a 400, 403 or 404
 * status with an empty body or rethrown to WCF. The two file-download operations skip the
 * serializer: they parse a Range header, read that slice, and return raw bytes with
 * Content-Disposition and Content-Range headers.
 */
using System;
using System.ServiceModel.Web;
using System.ServiceModel;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Xml;
using System.Runtime.Serialization;

namespace ScannerManagementServiceLibrary
{
    /// <summary>
    /// InstanceContextMode.Single makes one instance of this class serve every request for the
    /// host's lifetime, so m_LogWorker and m_UpdateWorker, and whatever state they keep, are shared
    /// across all callers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ScannerManagementService : IScannerManagementService, ILogService, IUpdateService, IMIBService
    {
        /// <summary>
        /// Header names are matched by lowercasing both sides in the lookup loops, so this
        /// constant's casing has no effect on which header is found.
        /// </summary>
        private string AcceptName { get { return "Accept"; } }

        private string RangeName { get { return "Range"; } }

        private string ContentTypeName { get { return "Content-Type"; } }

        /// <summary>
        /// Besides serving log requests, this worker's RalroVanLog is the sink for every
        /// START/error line in this class and the TraceLog given to the other workers. Because it
        /// is a field initializer, it exists before the constructor runs.
        /// </summary>
        private LogServiceWorker m_LogWorker = new LogServiceWorker();

        private UpdateServiceWorker m_UpdateWorker = new UpdateServiceWorker();

        private LogInformation m_Info = new LogInformation();

        /// <summary>
        /// CheckFormat returns an index into this array, and that index is used both for the
        /// response Content-Type and for the serializer choice in ReturnValueEncoder. There, only 1
        /// selects XML and every other index selects JSON, so index 2 gets a JSON body. Reordering
        /// the entries changes which serializer each MIME type gets.
        /// </summary>
        private string[] MimeType = { "application/json", "application/xml", "application/javascript" };

        public ScannerManagementService()
        {
            // Points the update worker's tracing at the same log object, so update and log
            // operations write to one log.
            m_UpdateWorker.TraceLog = m_LogWorker.RalroVanLog;
        }

        ~ScannerManagementService()
        {

        }

        /// <summary>
        /// Reads the full log information from the worker but returns only its LogType, wrapped in
        /// a LogTypeInformation body. Any exception is logged with its HRESULT in 8-digit hex and
        /// rethrown.
        /// </summary>
        public Stream GetLogType()
        {
            try
            {                               
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogType START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                LogInformation Info = m_LogWorker.GetLogInformation();
                // The format index is read once and used for both the Content-Type header and the
                // encoder call, so the header always matches the body's serializer.
                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
                                
                LogTypeInformation ResBody = new LogTypeInformation
                {
                    LogType = Info.LogType
                };

                return ReturnValueEncoder(ResFormat, typeof(LogTypeInformation), ResBody);
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogType Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }


        /// <summary>
        /// Passes ID to the log worker and treats its return value as a status code. On success,
        /// the response echoes the requested ID rather than reading the stored type back.
        /// </summary>
        public Stream SetLogType(long ID)
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] SetLogType ID = {0}",ID), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                long iRet = m_LogWorker.SetLogType(ID);
                
                ServiceResult result = new ServiceResult
                {
                    Result = iRet
                };

                // A worker result of 0 continues to build the response. Any other value, for
                // example 1, raises InvalidDataException, which the first catch turns into HTTP
                // 400 with a null body.
                if (result.Result != 0)
                {
                    throw new InvalidDataException();
                }

                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];

                LogTypeInformation ResBody = new LogTypeInformation
                {
                    LogType = ID
                };

                return ReturnValueEncoder(ResFormat, typeof(LogTypeInformation), ResBody);
            }
            catch (InvalidDataException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] SetLogType InvalidDataException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                // Only InvalidDataException is mapped to 400. Every other exception type goes to
                // the general catch and is rethrown after logging.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] SetLogType Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            // Reached only through the 400 path, because the try block either returns or throws.
            return null;
        }



        /// <summary>
        /// Returns the whole LogInformation object from the worker, serialized in the requested
        /// format.
        /// </summary>
        public Stream GetLogInformation()
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogInformation START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                LogInformation Info = m_LogWorker.GetLogInformation();
               
                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];                
                
                return ReturnValueEncoder(ResFormat, typeof(LogInformation), Info);
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogInformation Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }



        /// <summary>
        /// Serves all or part of the log file as raw bytes. The byte range is parsed from the first
        /// Range header found, the worker reads that slice, and the response headers are built from
        /// the slice length and the file's total size. Without a Range header, offset and end both
        /// stay 0, so the worker is asked for length 0 starting at 0.
        /// </summary>
        public Stream GetLogFile()
        {
            m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogFile START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
            long offset = 0, end = 0;

            for (int i = 0; i < WebOperationContext.Current.IncomingRequest.Headers.Count; i++)
            {
                if (WebOperationContext.Current.IncomingRequest.Headers.GetKey(i).ToLowerInvariant() == RangeName.ToLowerInvariant())
                {
                    string value = WebOperationContext.Current.IncomingRequest.Headers.Get(i);
                    
                    // Only the first '=' and the first '-' are located, so a value with several
                    // ranges, such as "bytes=0-9,20-29", leaves "9,20-29" as the end text, and
                    // that text fails to parse below.
                    int valueOffsetIndex = value.IndexOf("=");
                    int valueEndIndex = value.IndexOf("-");                    
                    
                    // If either separator is missing or sits at position 0, the header is ignored
                    // and offset and end stay 0, the same as having no Range header.
                    if ((valueEndIndex <= 0) || (valueOffsetIndex <= 0)){
                        break;
                    }
                    // Worked example with "bytes=100-199": '=' is at 5 and '-' at 9, so the offset
                    // text is Substring(6, 3) = "100" and the end text is the remainder, "199".
                    // The parse below then gives offset 100 and end 200, and the worker is asked
                    // for 100 bytes.
                    string valueOffset = value.Substring(valueOffsetIndex + 1, valueEndIndex - valueOffsetIndex - 1);
                    string valueEnd = value.Substring(valueEndIndex + 1, value.Length - valueEndIndex - 1);
                    
                    // uint.Parse allows only 0 to 4294967295. Empty text, as in the suffix form
                    // "bytes=-500", or larger values throw. This parse runs before the try block,
                    // so such errors propagate without being logged or given a status code here.
                    offset = uint.Parse(valueOffset);
                    // The last byte is inclusive; an open range (bytes=100-) reads to the end.
                    end = (valueEnd.Length == 0) ? offset : (long)uint.Parse(valueEnd) + 1;
                    
                    break;
                }
            }

            // The stream stays null when the 404 or 403 catch runs, and the null check below then
            // returns an empty body with that status.
            MemoryStream stream = null;
            try
            {
                // The second argument is a length, not an end position: end - offset. With the
                // open form "bytes=100-", end equals offset, so the length passed is 0.
                stream = m_LogWorker.ReadLogFile(offset, end - offset);
            }
            catch (FileNotFoundException ex){
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogFile FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (UnauthorizedAccessException ex){
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogFile UnauthorizedAccessException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            if (stream == null)
            {
                return null;
            }
            // The file information is read after the slice to supply the download file name and
            // the total size shown after the slash in Content-Range.
            LogInformation Info = m_LogWorker.GetLogInformation();
            
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";
            WebOperationContext.Current.OutgoingResponse.ContentLength = stream.Length;

            string valueDisposition = "attachment; filename=" + Info.FileName;
            WebOperationContext.Current.OutgoingResponse.Headers.Set("Content-Disposition", valueDisposition);

            // The range end is computed from the bytes actually returned, not from the requested
            // end. For example, offset 100 and a 100-byte stream give "100-199/" followed by
            // Info.Size.
            string valueRange = offset.ToString() + "-" + (offset + stream.Length - 1).ToString() + "/" + Info.Size.ToString();
            WebOperationContext.Current.OutgoingResponse.Headers.Set("Content-Range", valueRange);
            
            return stream;
        }



        /// <summary>
        /// Asks the log worker to create a log file and returns the LogStatusInformaiton it
        /// reports, serialized in the requested format.
        /// </summary>
        public Stream CreateLogFile()
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateLogFile START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                LogStatusInformaiton status = m_LogWorker.CreateLogFile();

                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
                
                return ReturnValueEncoder(ResFormat, typeof(LogStatusInformaiton), status);
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }



        /// <summary>
        /// Has no response body. A missing file becomes 404 and denied access becomes 403. Any
        /// other exception is logged and rethrown.
        /// </summary>
        public void DeleteLogFile()
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteLogFile START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                m_LogWorker.DeleteLogFile();
            }
            catch (FileNotFoundException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteLogFile FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (UnauthorizedAccessException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteLogFile UnauthorizedAccessException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteLogFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }


        /// <summary>
        /// Stores an uploaded update file in one request. The body stream, the Type and SubType
        /// values and a numeric content-type code from UploadFileContentType all go to the update
        /// worker, and the resulting UpdateInformation is returned.
        /// </summary>
        public Stream CreateUpdateFile(Stream streamData, long Type, long SubType)
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateUpdateFile Type = {0}, SubType = {1}", Type, SubType), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);           

                // The content-type code is derived before the upload is passed on, because the
                // worker receives it as a parameter.
                long ContentType = UploadFileContentType(WebOperationContext.Current.IncomingRequest);
               
                UpdateInformation UploadInfo = m_UpdateWorker.CreateUpdateFile(streamData, Type, SubType, ContentType);

                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
                
                return ReturnValueEncoder(ResFormat, typeof(UpdateInformation), UploadInfo);
            }
            catch (UnauthorizedAccessException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] UnauthorizedAccessException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            return null;
        }



        /// <summary>
        /// Starts a chunked upload by passing the raw Content-Type header string to the update
        /// worker. That string is null when the header is absent. The response carries a LOCATION
        /// header pointing at the new FileID.
        /// </summary>
        public Stream CreateChunkedUpdateFile(Stream streamData)
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateChunkedUpdateFile START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                string ContentType = GetHeaderValue(WebOperationContext.Current.IncomingRequest, ContentTypeName);

                UpdateInformation UploadInfo = m_UpdateWorker.CreateChunkedUpdateFile(ContentType, streamData);

                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
                // The LOCATION value is the request URI with "/" and the FileID appended. If
                // RequestUri is null, the ?. operator yields null, which concatenates as an empty
                // string, so the value becomes just "/" plus the FileID.
                string requestUri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri?.ToString() + "/" + UploadInfo.FileID;
                
                WebOperationContext.Current.OutgoingResponse.Headers.Set("LOCATION", requestUri);
               
                return ReturnValueEncoder(ResFormat, typeof(UpdateInformation), UploadInfo);
            }
            catch (UnauthorizedAccessException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateChunkedUpdateFile UnauthorizedA Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateChunkedUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            return null;
        }


        /// <summary>
        /// Sends one piece of an upload identified by FileID. The raw Content-Range header (null if
        /// absent) and the body stream go to the update worker, which decides what the range means.
        /// Every exception is logged and rethrown, with no status mapping here.
        /// </summary>
        public Stream UploadUpdateFile(Stream streamData, string FileID)
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] UploadUpdateFile FileID = {0}", FileID), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                string ContentRange = GetHeaderValue(WebOperationContext.Current.IncomingRequest, "Content-Range");
                long ContentType = UploadFileContentType(WebOperationContext.Current.IncomingRequest);

                UpdateInformation UploadInfo = m_UpdateWorker.UploadUpdateFile(ContentRange, streamData, FileID, ContentType);
                
                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
               
                return ReturnValueEncoder(ResFormat, typeof(UpdateInformation), UploadInfo);
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] UploadUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }




        /// <summary>
        /// Removes the update file with the given FileID. Missing files map to 404 and denied
        /// access to 403, and both leave the body empty.
        /// </summary>
        public void DeleteUpdateFile(string FileID)
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteUpdateFile FileID = {0}", FileID), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
                m_UpdateWorker.DeleteUpdateFile(FileID);
            }
            catch (FileNotFoundException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteUpdateFile FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (UnauthorizedAccessException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteUpdateFile UnauthorizedA Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteUpdateFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }


        /// <summary>
        /// Returns the worker's UpdateFileList. A FileNotFoundException becomes 404 with a null
        /// body instead of being rethrown.
        /// </summary>
        public Stream GetUpdateFileList()
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetUpdateFileList START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                UpdateFileList FileList = m_UpdateWorker.GetUpdateFileList();
                
                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
               
                return ReturnValueEncoder(ResFormat, typeof(UpdateFileList), FileList);
            }
            catch (FileNotFoundException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetUpdateFileList FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetUpdateFileList Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            return null;
        }


        /// <summary>
        /// Looks up one update file by FileID. A FileNotFoundException from the worker becomes 404
        /// with a null body.
        /// </summary>
        public Stream GetUpdateFileInformation(string FileID)
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetUpdateFileInformation FileID = {0}", FileID), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                UpdateInformation FileInfo = m_UpdateWorker.GetUpdateFileInformation(FileID);

                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
               
                return ReturnValueEncoder(ResFormat, typeof(UpdateInformation), FileInfo);
            }
            catch (FileNotFoundException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetUpdateFileInformation FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetUpdateFileInformation Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            return null;
        }

        /// <summary>
        /// Each scanner operation builds its own MIBServiceWorker, so no MIB state carries over
        /// between requests through this class.
        /// </summary>
        public Stream GetScannerInfo()
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GeScannerInfo START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                MIBServiceWorker MIBWorker = new MIBServiceWorker();
                // TraceLog is assigned before any worker call so that worker's tracing goes to the
                // shared log from its first operation.
                MIBWorker.TraceLog = m_LogWorker.RalroVanLog;

                // The Objects graph returned here is serialized with typeof(Objects). The type
                // passed to the encoder has to match the graph's runtime data contract.
                Objects ObjectInfo = MIBWorker.GetObjects();

                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];

                return ReturnValueEncoder(ResFormat, typeof(Objects), ObjectInfo);
            }
            catch (FileNotFoundException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GeScannerInfo FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GeScannerInfo Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            return null;
        }




        /// <summary>
        /// Asks a fresh MIB worker to create the scanner setting file for Type and SubType. It
        /// returns the same LogStatusInformaiton shape used for log-file creation.
        /// </summary>
        public Stream CreateScannerSettingFile(long Type, long SubType)
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateScannerSettingFile Type = {0}, SubType = {1}", Type, SubType), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                MIBServiceWorker MIBWorker = new MIBServiceWorker();
                MIBWorker.TraceLog = m_LogWorker.RalroVanLog;

                LogStatusInformaiton status = MIBWorker.CreateScannerSettingFile(Type, SubType);
                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
                
                return ReturnValueEncoder(ResFormat, typeof(LogStatusInformaiton), status);
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] CreateScannerSettingFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }




        /// <summary>
        /// Reports the setting file's details as an UpdateInformation taken from
        /// GetSettingInformation. The same call supplies the file name and size to
        /// GetScannerSettingFile.
        /// </summary>
        public Stream GetScannerSettingFileStatus()
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetScannerSettingFile START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                MIBServiceWorker MIBWorker = new MIBServiceWorker();
                MIBWorker.TraceLog = m_LogWorker.RalroVanLog;

                UpdateInformation Info = MIBWorker.GetSettingInformation();
                int ResFormat = CheckFormat(WebOperationContext.Current.IncomingRequest);
                WebOperationContext.Current.OutgoingResponse.ContentType = MimeType[ResFormat];
                
                return ReturnValueEncoder(ResFormat, typeof(UpdateInformation), Info);
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetScannerSettingFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }


        /// <summary>
        /// Deletes the scanner setting file through a new MIB worker. Missing files map to 404 and
        /// denied access to 403, and other errors are rethrown.
        /// </summary>
        public void DeleteScannerSettingFile()
        {
            try
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteScannerSettingFile START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);

                MIBServiceWorker MIBWorker = new MIBServiceWorker();
                MIBWorker.TraceLog = m_LogWorker.RalroVanLog;
                MIBWorker.DeleteScannerSettingFile();
            }
            catch (FileNotFoundException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteLogFile FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (UnauthorizedAccessException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteScannerSettingFile UnauthorizedAccessException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] DeleteScannerSettingFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
        }


        /// <summary>
        /// Range download of the scanner setting file. The Range parsing, worked example and limits
        /// are the same as in GetLogFile: offset and end stay 0 without a valid header, and parse
        /// errors propagate before the try block.
        /// </summary>
        public Stream GetScannerSettingFile()
        {
            m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetScannerSettingFile START"), RALROVAN_LOGTYPE.RALROVANLOG_DEBUG);
            long offset = 0, end = 0;

            for (int i = 0; i < WebOperationContext.Current.IncomingRequest.Headers.Count; i++)
            {
                if (WebOperationContext.Current.IncomingRequest.Headers.GetKey(i).ToLowerInvariant() == RangeName.ToLowerInvariant())
                {
                    string value = WebOperationContext.Current.IncomingRequest.Headers.Get(i);

                    int valueOffsetIndex = value.IndexOf("=");
                    int valueEndIndex = value.IndexOf("-");

                    if ((valueEndIndex <= 0) || (valueOffsetIndex <= 0))
                    {
                        break;
                    }
                    string valueOffset = value.Substring(valueOffsetIndex + 1, valueEndIndex - valueOffsetIndex - 1);
                    string valueEnd = value.Substring(valueEndIndex + 1, value.Length - valueEndIndex - 1);

                    offset = uint.Parse(valueOffset);
                    // The last byte is inclusive; an open range (bytes=100-) reads to the end.
                    end = (valueEnd.Length == 0) ? offset : (long)uint.Parse(valueEnd) + 1;

                    break;
                }
            }

            MemoryStream stream = null;
            // One worker instance serves both the read and the GetSettingInformation call below.
            // It is created outside the try, so a failure in its constructor propagates unlogged.
            MIBServiceWorker MIBWorker = new MIBServiceWorker();
            MIBWorker.TraceLog = m_LogWorker.RalroVanLog;
            try
            {
                // As in GetLogFile, the second argument is the length end - offset. For
                // "bytes=0-1023" that is 1024.
                stream = MIBWorker.ReadSettingFile(offset, end - offset);
            }
            catch (FileNotFoundException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetScannerSettingFile FileNotFoundException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            catch (UnauthorizedAccessException ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetScannerSettingFile UnauthorizedAccessException Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            }
            catch (Exception ex)
            {
                m_LogWorker.RalroVanLog.WriteLog(string.Format("[SMSLIB] GetScannerSettingFile Error = 0x{0}, Msg = {1}, TargetSite = {2}, StackTrace = {3}", ex.HResult.ToString("X8"), ex.Message, ex.TargetSite.Name, ex.StackTrace), RALROVAN_LOGTYPE.RALROVANLOG_ERROR);
                throw ex;
            }
            if (stream == null)
            {
                return null;
            }
            // Name and total size come from the worker's setting information and fill the
            // Content-Disposition and Content-Range headers. For example, offset 0 and a 1024-byte
            // stream give "0-1023/" followed by Info.Size.
            UpdateInformation Info = MIBWorker.GetSettingInformation();

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";
            WebOperationContext.Current.OutgoingResponse.ContentLength = stream.Length;

            string valueDisposition = "attachment; filename=" + Info.FileName;
            WebOperationContext.Current.OutgoingResponse.Headers.Set("Content-Disposition", valueDisposition);

            string valueRange = offset.ToString() + "-" + (offset + stream.Length - 1).ToString() + "/" + Info.Size.ToString();
            WebOperationContext.Current.OutgoingResponse.Headers.Set("Content-Range", valueRange);

            return stream;
        }






        /// <summary>
        /// Only the first Accept header is examined, and its whole value must equal one MimeType
        /// entry, ignoring case. "Application/XML" gives 1. A list such as "application/xml,
        /// text/plain", a value with parameters, or a missing header matches nothing and keeps the
        /// default 0, which is JSON.
        /// </summary>
        public int CheckFormat(IncomingWebRequestContext request)
        {
            int ResFormat = 0;

            for (int i = 0; i < request.Headers.Count; i++)
            {
                if (request.Headers.GetKey(i).ToLowerInvariant() == AcceptName.ToLowerInvariant())
                {
                    string value = request.Headers.Get(i);
                    // The inner break stops at the first match. The outer break ends the search
                    // after the first Accept header, whether or not it matched.
                    for (int j = 0; j < MimeType.Count(); j++)
                    {
                        if (MimeType[j].ToLowerInvariant() == value.ToLowerInvariant())
                        {
                            ResFormat = j;
                            break;
                        }
                    }

                    break;
                }

            }
            return ResFormat;
        }


        /// <summary>
        /// Finds the first header whose name equals Name, ignoring case, and returns its raw value.
        /// Returns null when there is none, and callers pass that null straight to the workers or
        /// test for it.
        /// </summary>
        public string GetHeaderValue(IncomingWebRequestContext request, string Name)
        {
            for (int i = 0; i < request.Headers.Count; i++)
            {
                if (request.Headers.GetKey(i).ToLowerInvariant() == Name.ToLowerInvariant())
                {
                    return request.Headers.Get(i);
                }
            }

            return null;
        }


        /// <summary>
        /// Serializes graph as its data contract type into a new MemoryStream. resFormat 1 selects
        /// XML through DataContractSerializer and any other value selects JSON through
        /// DataContractJsonSerializer. Type must describe graph, or the serializer throws.
        /// </summary>
        public Stream ReturnValueEncoder(int resFormat, Type type, object graph)
        {
            MemoryStream stream = new MemoryStream();

            if (resFormat == 1)
            {
                DataContractSerializer dcs = new DataContractSerializer(type);

                // Disposing the XmlWriter flushes it, and with the default CloseOutput of false
                // the MemoryStream stays open so it can be returned.
                using (XmlWriter xiw = XmlWriter.Create(stream, new XmlWriterSettings { Indent = false }))
                {
                    dcs.WriteObject(xiw, graph);
                    xiw.Flush();
                }
            }
            else
            {
                DataContractJsonSerializer dcjs = new DataContractJsonSerializer(type);
                dcjs.WriteObject(stream, graph);

            }
            // Rewinding is required because writing leaves the position at the end. Without it,
            // WCF would read from there and send an empty body.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Maps the request's Content-Type header to a FileContentType code. Only an exact,
        /// case-insensitive "application/octet-stream" gives FILE_EXE. "application/zip", a value
        /// with parameters such as "; charset", or a missing header all give FILE_ZIP.
        /// </summary>
        public long UploadFileContentType(IncomingWebRequestContext request)
        {
            // The header is read from WebOperationContext.Current.IncomingRequest, so the result
            // depends on the current call's context.
            string value = GetHeaderValue(WebOperationContext.Current.IncomingRequest, ContentTypeName);

            long ContentType = (long)FileContentType.FILE_ZIP;
            if (value != null && value.ToLowerInvariant() == "application/octet-stream")
            {
                ContentType = (long)FileContentType.FILE_EXE;
            }
            else
            {
                ContentType = (long)FileContentType.FILE_ZIP;
            }
            return ContentType;
        }


    }


}
