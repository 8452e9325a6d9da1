/*
 * Sends telemetry events to a remote HTTP endpoint and keeps the ones that fail in an encrypted
 * file so they can be sent again later. Each event becomes a name/value collection that gets a UTC
 * timestamp and an HMAC, and it is sent as a GET-style request with device, API key and
 * hash-description headers. An upload variant posts a file as multipart form data instead. When a
 * plain event cannot be delivered, its parameters are appended on a pool thread to
 * MessageQueue.bin under AppDataPath, and SendAnyQueuedRenvovikMessages later replays that file
 * and keeps only the messages that fail again. Both queue methods share one Mutex, and if queued
 * messages stay undelivered for more than 24 hours, a scheduled task is registered to start the
 * service again and the service is stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using PrisaRix.Core;
using PrisaRix.Core.Utilities;
using log4net;

namespace MiviRex
{
    /// <summary>
    /// Holds no instance state; the only shared mutable state is the queue mutex and the queue file
    /// on disk.
    /// </summary>
    public static class RenvovikLogger
    {
        /// <summary>
        /// Calls RegistryHelper.GetSetting on every access. Only the value 1 selects the test host;
        /// 0, the default when the setting is missing, or any other value selects production.
        /// </summary>
        private static string PingUrlBase
        {
            get
            {
                if (RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerRenvovik, 0) == 1)
                {
                    // Written on each access, so every request aimed at the test server produces
                    // this line.
                    Log.Debug("Using TEST SERVER for RENVOVIK.");
                    return @"https://events-test.example/Action/Ping";
                }
                else
                    return @"https://events.example/Action/Ping";
            }
        }
        /// <summary>
        /// Same selection rule as PingUrlBase. This endpoint serves every plain event, both first
        /// attempts and replays from the queue.
        /// </summary>
        private static string LogEventUrlBase
        {
            get
            {
                if (RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerRenvovik, 0) == 1)
                {
                    Log.Debug("Using TEST SERVER for RENVOVIK.");
                    return @"https://events-test.example/Action/LogEvent";
                }
                else
                    return @"https://events.example/Action/LogEvent";
            }
        }

        /// <summary>
        /// Same selection rule, used only by the multipart upload path, whose failures are not
        /// queued.
        /// </summary>
        private static string UploadFileUrlBase
        {
            get
            {
                if (RegistryHelper.GetSetting(k.ConfigKey.Debug_UseTestServerRenvovik, 0) == 1)
                {
                    Log.Debug("Using TEST SERVER for RENVOVIK.");
                    return @"https://events-test.example/Action/UploadFile";
                }
                else
                    return @"https://events.example/Action/UploadFile";
            }
        }

        /// <summary>
        /// Carries the string from DeviceInfo.GetDeviceInfoHeader on every request, GET or POST.
        /// </summary>
        static readonly string RenvovikDeviceInfoHeaderName = "X-Torritix-DeviceInfo";
        static readonly string RenvovikApiKeyHeaderName = "X-Torritix-RenvovikApiKey";
        /// <summary>
        /// Carries the output of Encryption.WhatIHashed, sent alongside the hmac query parameter.
        /// </summary>
        static readonly string RenvovikWhatIHashedHeaderName = "X-Torritix-Renvovik-WhatIHashed";
        static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Unnamed, so it only coordinates threads inside this process. A Mutex belongs to the
        /// thread that acquired it, which is why QueueMessage and SendAnyQueuedRenvovikMessages
        /// each wait on it and release it within the same method on the same thread.
        /// </summary>
        private static Mutex MessageQueueInUseMutex = new Mutex();
        /// <summary>
        /// Synchronous, blocking method indicating whether logging was successful. Best practice: call this method on a background thread specifically for this purpose.
        /// </summary>
        /// <param name="evt">An instance of the <see cref="Event"/> class representing the event to be logged to the API.</param>
        /// <returns>A <see cref="bool"/> indicating whether the operation succeeded or failed</returns>
        /// <remarks>This operation may fail due to connectivity problems, server-side errors, or in the rare event that the Event instance contains malformed data. When the method fails, it gracefully degrades; no exceptions are thrown.</remarks>
        public static bool LogEvent(Event evt)
        {
            bool success = false;

            // Only this first send decides the return value; the extra events below are sent
            // regardless of its outcome, and their results are ignored. The date uses the
            // invariant culture, so it has the same 24-hour, millisecond form on every locale.
            success = LogEvent(evt.ApiKey, evt.SecretKey, evt.EventType.ToString(), evt.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), evt.AppVersion, evt.Url, evt.Filename, evt.FileVersion, evt.FileSize.ToString(), evt.ExitCode.ToString(), evt.ItemName, evt.AdditionalData1, evt.AdditionalData2, evt.EventTrackingCode, "");
            // This variable is reused for both marker-file reads and is only compared with the
            // empty string.
            string before32803ST = "";
            // A non-empty OldST.bin triggers one extra Before32803ST event. The assignments inside
            // the argument list change the caller's evt: EventType, Url, Filename, FileVersion,
            // ItemName and AdditionalData1 are overwritten, and AdditionalData2 takes the trimmed
            // UniqueID.bin text, and these values remain after this method returns.
            if ((before32803ST = FileUtils.ReadFromLocalFile("OldST.bin")) != "")
            {
                //Log this event
                LogEvent(evt.ApiKey, evt.SecretKey, (evt.EventType = EventType.Before32803ST).ToString().Trim(),
                    evt.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    evt.AppVersion, evt.Url = "", evt.Filename = "", evt.FileVersion = "",
                    evt.FileSize.ToString(), evt.ExitCode.ToString(), evt.ItemName = "", evt.AdditionalData1 = "", evt.AdditionalData2 = FileUtils.ReadFromLocalFile("UniqueID.bin").Trim(),
                    evt.EventTrackingCode, "");
                // Deleted after the send attempt whether it succeeded or not; a failed send is
                // still queued by the private LogEvent.
                FileUtils.DeleteLocalFile("OldST.bin");
            }

            // missing ST
            if ((before32803ST = FileUtils.ReadFromLocalFile("EmptyST.bin")) != "")
            {
                // STEventLogged.bin acts as a one-time latch. Once it holds text, later
                // EmptyST.bin files are deleted without sending anything.
                if (FileUtils.ReadFromLocalFile("STEventLogged.bin") == "")
                {
                    // The latch is written before the send, so a failed send does not cause a
                    // second attempt from this branch; the private LogEvent still queues that
                    // failure.
                    FileUtils.WriteToLocalFile("1", "STEventLogged.bin");
                    //Log this event
                    LogEvent(evt.ApiKey, evt.SecretKey, (evt.EventType = EventType.Before32803ST).ToString().Trim(),
                        evt.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                        evt.AppVersion, evt.Url = "", evt.Filename = "", evt.FileVersion = "",
                        evt.FileSize.ToString(), evt.ExitCode.ToString(), evt.ItemName = "", evt.AdditionalData1 = "", evt.AdditionalData2 = FileUtils.ReadFromLocalFile("UniqueID.bin").Trim(),
                       evt.EventTrackingCode, "AAAAAAA");
                }
                // Deleted whether or not the latch was already set.
                FileUtils.DeleteLocalFile("EmptyST.bin");
            }
            return success;

        }

        /// <summary>
        /// Builds the parameter collection, sends it once, and on any failure during sending hands
        /// the collection to QueueMessage; it returns true only on HTTP 200. eventTypeName and
        /// eventDateTime are always included, the other fields only when non-empty, so null and
        /// empty strings are treated alike.
        /// </summary>
        private static bool LogEvent(string apiKey, string secretKey, string eventTypeName, string eventDatetime, string appVersion, string url, string filename, string fileVersion, string fileSize, string exitCode, string itemName, string additionalData1, string additionalData2, string eventTrackingCode, string ServiceTag)
        {
            try
            {
                var queryStringParameters = new NameValueCollection();
                queryStringParameters.Add("eventTypeName", eventTypeName);
                queryStringParameters.Add("eventDateTime", eventDatetime);
                if (!string.IsNullOrEmpty(appVersion))
                    queryStringParameters.Add("appVersion", appVersion);
                if (!string.IsNullOrEmpty(url))
                    queryStringParameters.Add("url", url);
                if (!string.IsNullOrEmpty(filename))
                    queryStringParameters.Add("filename", filename);
                if (!string.IsNullOrEmpty(fileVersion))
                    queryStringParameters.Add("fileVersion", fileVersion);
                if (!string.IsNullOrEmpty(fileSize))
                    queryStringParameters.Add("fileSize", fileSize);
                if (!string.IsNullOrEmpty(exitCode))
                    queryStringParameters.Add("exitCode", exitCode);
                if (!string.IsNullOrEmpty(itemName))
                    queryStringParameters.Add("itemName", itemName);
                if (!string.IsNullOrEmpty(additionalData1))
                    queryStringParameters.Add("additionalData1", additionalData1);
                if (!string.IsNullOrEmpty(additionalData2))
                    queryStringParameters.Add("additionalData2", additionalData2);
                if (!string.IsNullOrEmpty(eventTrackingCode))
                    queryStringParameters.Add("eventTrackingCode", eventTrackingCode);

                // Errors from building and sending the request are caught here so that control
                // reaches the queueing step below; only the success return skips it.
                try
                {
                    // CreateRenvovikRequest adds ts and hmac to queryStringParameters itself, so
                    // the collection that may be queued later already carries them, and
                    // SendAnyQueuedRenvovikMessages strips both before resending.
                    var request = CreateRenvovikRequest(LogEventUrlBase, queryStringParameters, apiKey, secretKey, ServiceTag);
                    var sw = new Stopwatch();
                    sw.Start();
                    // GetResponse throws WebException for error statuses such as 404 or 500, so
                    // the warning branch below only sees non-200 responses that do not throw.
                    var response = (HttpWebResponse)request.GetResponse();
                    sw.Stop();
                    using (response) // frees the connection; without it the third event waits for one
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Log.DebugFormat("Successfully logged {0} event; Response received in {1}ms.", eventTypeName, sw.ElapsedMilliseconds);
                        return true;
                    }
                    else
                        Log.WarnFormat("Failed to log {0} event; HTTP Status Code {1}; Response received in {2}ms", eventTypeName, response.StatusCode, sw.ElapsedMilliseconds);
                }
                catch (WebException exWeb)
                {
                    Log.Error("Web Exception logging event.", exWeb);
                    //try to queue the message for later
                }
                catch (Exception ex)
                {
                    Log.Error("Exception logging event.", ex);
                }
                // Queueing runs on a pool thread and is not awaited, so this method returns false
                // without waiting for the file write; QueueMessage takes the mutex on that pool
                // thread.
                Task.Run(() => QueueMessage(queryStringParameters));
            }
            catch (Exception ex)
            {
                // Reached only if building the collection itself throws, in which case nothing is
                // queued.
                Log.Error("Exception logging event.", ex);
            }

            return false;
        }

        /// <summary>
        /// Adds ts and then hmac to the caller's collection, builds the URL from it and attaches
        /// headers and proxy settings; the request is returned unsent.
        /// </summary>
        private static HttpWebRequest CreateRenvovikRequest(string baseUrl, NameValueCollection queryStringParameters, string apiKey, string secretKey, string ServiceTag)
        {
            // All we know about 'ts' is it's a timestamp in UTC:
            //For "yyyy-MM-dd HH:mm:ss.fff" format: 2014-04-02 16:12:55.536
            queryStringParameters.Add("ts", DateTime.UtcNow
                .ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));

            // Taken before hmac is added, so it describes the same parameter set that ComputeHash
            // signs, ts included.
            var whatIHashed = Encryption.WhatIHashed(queryStringParameters);
            // ts must already be present so the hash covers it. Adding to a collection that
            // already holds ts or hmac would give those keys a second value, because
            // NameValueCollection.Add appends.
            queryStringParameters.Add("hmac", Encryption.ComputeHash(secretKey, queryStringParameters));


            var url = HttpHelper.CreateUrl(baseUrl, queryStringParameters);
            Log.DebugFormat("URL is: {0}", url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            // The service tag ends up in the device info header; plain events pass an empty
            // string, while the EmptyST.bin path passes its own value.
            string deviceInfoJson = DeviceInfo.GetDeviceInfoHeader(true, ServiceTag);
            request.Headers.Add(RenvovikDeviceInfoHeaderName, deviceInfoJson);
            request.Headers.Add(RenvovikApiKeyHeaderName, apiKey);
            request.Headers.Add(RenvovikWhatIHashedHeaderName, whatIHashed);

            // When the system proxy applies to this host, its address is wrapped in a new WebProxy
            // with the process's default credentials so that an authenticating proxy can accept
            // the request. When the host is bypassed, the request keeps its default proxy setting.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            bool bypass = proxy.IsBypassed(new Uri(baseUrl));
            if (!bypass)
            {
                Uri proxyUri = proxy.GetProxy(new Uri(baseUrl));
                var webProxy = new WebProxy(proxyUri);
                webProxy.Credentials = CredentialCache.DefaultCredentials;
                request.Proxy = webProxy;
            }
            return request;
        }

        //*******************************************
        // UPLOAD operations
        //*******************************************

        public static bool LogEventAndUploadFile(Event evt)
        {
            // Flattens the event the same way as LogEvent but also passes the upload name and
            // bytes. Unlike LogEvent, failures here are not queued and evt is not modified.
            return LogEventAndUploadFile(evt.ApiKey, evt.SecretKey, evt.EventType.ToString(), evt.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), evt.AppVersion, evt.Url, evt.Filename, evt.FileVersion, evt.FileSize.ToString(), evt.ExitCode.ToString(), evt.ItemName, evt.AdditionalData1, evt.AdditionalData2, evt.EventTrackingCode, evt.UploadedFilename, evt.UploadedFile);
        }

        /// <summary>
        /// Sends the event and the file in one multipart POST, returns true only on HTTP 200, and
        /// logs and returns false on any exception.
        /// </summary>
        private static bool LogEventAndUploadFile(string apiKey, string secretKey, string eventTypeName, string eventDatetime, string appVersion, string url, string filename, string fileVersion, string fileSize, string exitCode, string itemName, string additionalData1, string additionalData2, string eventTrackingCode, string uploadedFileName, Byte[] uploadedFile)
        {
            try
            {
                var queryStringParameters = new NameValueCollection();
                queryStringParameters.Add("eventTypeName", eventTypeName);
                queryStringParameters.Add("eventDateTime", eventDatetime);
                // Added unconditionally, unlike the optional fields, so the key is present even
                // when the name is null.
                queryStringParameters.Add("uploadedFileName", uploadedFileName);

                // ts is added here rather than by CreateRenvovikPostRequest, and before the
                // optional fields, so the parameter order differs from the GET path; the hmac
                // computed at the end covers all of them.
                queryStringParameters.Add("ts", DateTime.UtcNow
                    .ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));

                if (!string.IsNullOrEmpty(appVersion))
                    queryStringParameters.Add("appVersion", appVersion);
                if (!string.IsNullOrEmpty(url))
                    queryStringParameters.Add("url", url);
                if (!string.IsNullOrEmpty(filename))
                    queryStringParameters.Add("filename", filename);
                if (!string.IsNullOrEmpty(fileVersion))
                    queryStringParameters.Add("fileVersion", fileVersion);
                if (!string.IsNullOrEmpty(fileSize))
                    queryStringParameters.Add("fileSize", fileSize);
                if (!string.IsNullOrEmpty(exitCode))
                    queryStringParameters.Add("exitCode", exitCode);
                if (!string.IsNullOrEmpty(itemName))
                    queryStringParameters.Add("itemName", itemName);
                if (!string.IsNullOrEmpty(additionalData1))
                    queryStringParameters.Add("additionalData1", additionalData1);
                if (!string.IsNullOrEmpty(additionalData2))
                    queryStringParameters.Add("additionalData2", additionalData2);
                if (!string.IsNullOrEmpty(eventTrackingCode))
                    queryStringParameters.Add("eventTrackingCode", eventTrackingCode);

                // Computed last so that every parameter above, including ts and uploadedFileName,
                // is covered.
                queryStringParameters.Add("hmac", Encryption.ComputeHash(secretKey, queryStringParameters));


                // Ten dashes followed by the local clock's tick count in lowercase hex; a tick
                // count of 255 would give ----------ff. The boundary must not occur inside the
                // uploaded bytes, or the part would end early.
                string boundary = "----------" + DateTime.Now.Ticks.ToString("x");

                // The URL still carries every parameter as a query string; the body holds only the
                // file part.
                var request = CreateRenvovikPostRequest(UploadFileUrlBase, queryStringParameters, apiKey, boundary);

                // The whole body has to be written and its stream closed before GetResponse, and
                // the using block makes sure of that.
                using (Stream requestStream = request.GetRequestStream())
                {
                    // The opening delimiter is two dashes plus the boundary; the closing one adds
                    // a leading CRLF that ends the file bytes and a trailing double dash that ends
                    // the multipart body.
                    byte[] beginBoundary = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                    byte[] endBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
                    var formData = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type:{2}\r\n\r\n";
                    // The single part is named Files and is always declared as text/xml, whatever
                    // the uploaded bytes contain.
                    string header = string.Format(formData, "Files", uploadedFileName, "text/xml");
                    byte[] headerbytes = Encoding.UTF8.GetBytes(header);

                    //stream formatted stuff into the request $POST
                    requestStream.Write(beginBoundary, 0, beginBoundary.Length);
                    requestStream.Write(headerbytes, 0, headerbytes.Length);
                    // A null uploadedFile throws here, and the general catch then makes the method
                    // return false.
                    requestStream.Write(uploadedFile, 0, uploadedFile.Length);
                    requestStream.Write(endBoundary, 0, endBoundary.Length);
                    requestStream.Close();
                }

                var sw = new Stopwatch();
                sw.Start();
                // As in the GET path, error statuses surface as WebException and are logged by the
                // first catch.
                var response = (HttpWebResponse)request.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream());
                string responseData = sr.ReadToEnd();
                sw.Stop();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Log.DebugFormat("Successfully logged {0} event; Response received in {1}ms.", eventTypeName, sw.ElapsedMilliseconds);
                    return true;
                }
                else
                    Log.WarnFormat("Failed to log {0} event; HTTP Status Code {1}; Response received in {2}ms", eventTypeName, response.StatusCode, sw.ElapsedMilliseconds);
            }
            catch (WebException exWeb)
            {
                Log.Error("Web Exception logging event.", exWeb);
            }
            catch (Exception ex)
            {
                Log.Error("Exception logging event.", ex);
            }
            return false;
        }

        /// <summary>
        /// Adds no ts or hmac. The caller must add both beforehand, because the URL and the
        /// hash-description header are built from the collection as given.
        /// </summary>
        private static HttpWebRequest CreateRenvovikPostRequest(string baseUrl, NameValueCollection queryStringParameters, string apiKey, string boundary)
        {
            var url = HttpHelper.CreateUrl(baseUrl, queryStringParameters);
            Log.DebugFormat("URL is: {0}", url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            // The boundary in this header must match the one the caller writes into the body.
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            // Upload requests always send an empty service tag.
            string deviceInfoJson = DeviceInfo.GetDeviceInfoHeader(true, "");
            request.Headers.Add(RenvovikDeviceInfoHeaderName, deviceInfoJson);
            request.Headers.Add(RenvovikApiKeyHeaderName, apiKey);
            // Here the collection already contains hmac when WhatIHashed reads it, whereas the GET
            // path reads it before hmac is added.
            string whatIHashed = Encryption.WhatIHashed(queryStringParameters);
            request.Headers.Add(RenvovikWhatIHashedHeaderName, whatIHashed);

            // Same proxy handling as CreateRenvovikRequest.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            bool bypass = proxy.IsBypassed(new Uri(baseUrl));
            if (!bypass)
            {
                Uri proxyUri = proxy.GetProxy(new Uri(baseUrl));
                var webProxy = new WebProxy(proxyUri);
                webProxy.Credentials = CredentialCache.DefaultCredentials;
                request.Proxy = webProxy;
            }            
            return request;
        }
        //*************************//
        //RENVOVIK .NET Message queuing//
        //*************************//

        //Method that stores RENVOVIK messages to text
        private static void QueueMessage(NameValueCollection queryStringParameters)
        {
            // Appends one message to the encrypted queue file while holding the shared mutex, and
            // drops the oldest message when the stored count has reached
            // k.MaxNumberMessagesInQueue.
            try
            {
                Log.Debug("entering QueueMessage");
                // Blocks while SendAnyQueuedRenvovikMessages holds the mutex, including during its
                // network calls, so several pending queue tasks can wait here at once.
                MessageQueueInUseMutex.WaitOne();
                Log.Debug("Queuing message in QueueMessage");               
           
                //store the NameValeCollection in a serializable list
                //NVC class can be used to store serializable list
                MessageQueue messageQueue = new MessageQueue();
                var serializer = new XmlSerializer(messageQueue.GetType());
                // This must be the same path that SendAnyQueuedRenvovikMessages reads.
                string MessageQueuePath = Path.Combine(k.File.AppDataPath, "MessageQueue.bin");
                if (File.Exists(MessageQueuePath))
                {
                    // If decryption fails it returns null and Deserialize then throws. The catch
                    // below logs that, so the new message is lost and the existing file is left
                    // unchanged.
                    using (MemoryStream memstream = decryptMessageQueueFile(MessageQueuePath))
                        messageQueue = (MessageQueue)serializer.Deserialize(memstream);

                    // At the limit the first, oldest message is dropped and the count stays the
                    // same, because one message leaves and one is added. With a limit of 100 and
                    // 100 stored messages, messages 2 to 100 are kept, and the new one brings the
                    // total back to 100.
                    if (messageQueue.NumOfMessagesQueued >= k.MaxNumberMessagesInQueue)
                    {
                        //file is too large, delete one message before adding a new one
                        MessageQueue newMessageQueue = new MessageQueue();
                        newMessageQueue.NumOfMessagesQueued = (messageQueue.NumOfMessagesQueued);
                        // Carried over so that trimming does not reset the 24-hour restart check.
                        newMessageQueue.LastServiceRestartTime = messageQueue.LastServiceRestartTime; 
                        newMessageQueue.Messages = new List<List<NameValue>>();
                        Boolean isFirst = true;
                        foreach (var oneMessage in messageQueue.Messages)
                        {
                            if (isFirst)
                            {
                                isFirst = false;
                            }
                            else
                            {
                                newMessageQueue.Messages.Add(oneMessage);
                            }
                        }
                        messageQueue = newMessageQueue;
                    }
                    else
                    {
                        messageQueue.NumOfMessagesQueued += 1;
                    }
                }
                else
                {
                    //no current file exists set the number of messages to 1
                    messageQueue.Messages = new List<List<NameValue>>();
                    messageQueue.NumOfMessagesQueued = 1; 
                    // A new file starts the restart clock now; SendAnyQueuedRenvovikMessages
                    // measures its 24 hours from this value.
                    messageQueue.LastServiceRestartTime = DateTime.Now;
                }
      
                List<NameValue> oneMessageQueue = new List<NameValue>();
                // Only the first value of each key is stored, so a key added twice to the
                // collection is saved once with its earliest value.
                for (int i = 0; i < queryStringParameters.Count; i++)
                {
                    NameValue selectedMessage = new NameValue();
                    string key = queryStringParameters.GetKey(i);
                    string[] values = queryStringParameters.GetValues(i);

                        selectedMessage.Name = key;
                        selectedMessage.Value = values[0];
                    oneMessageQueue.Add(selectedMessage);
                }
                
                    messageQueue.Messages.Add(oneMessageQueue);
                //encrypt file and write out
                encryptMessageQueueFile(messageQueue, MessageQueuePath);
                Log.Debug("Message successfully queued.");
            }
            catch (Exception ex)
            {
                Log.Error("Exception logging event.", ex);
            }
            finally
            {
                // Released on every path, failures included, so later queue calls and the resend
                // method are not blocked.
                MessageQueueInUseMutex.ReleaseMutex();
                Log.Debug("Releasing MessageQueueInUse in QueueMessage");
            }
        }

        //method to encrypt the message queue file
        private static bool encryptMessageQueueFile(MessageQueue MsgQueue, String MessageQueueFile)
        {
            // Serializes the queue to XML in memory and writes it through a Rijndael encryptor,
            // replacing any existing file; on failure it logs and returns false.
            try
            {
                //grant everyone rights to this file otherwise messages can not be queued.
                try
                {
                    // Any failure to change permissions is ignored so that the write below still
                    // runs.
                    FileUtils.SetNtfsPermissionsForEveryone(MessageQueueFile, FileSystemRights.FullControl, AccessControlType.Allow);
                }
                catch
                {
                }

                var serializer = new XmlSerializer(MsgQueue.GetType());
                serializer = new XmlSerializer(MsgQueue.GetType());
                using (MemoryStream MemS = new MemoryStream())
                {
                    serializer.Serialize(MemS, MsgQueue);
                    // Rewound so the copy loop reads the XML from the start; without this, nothing
                    // would be encrypted.
                    MemS.Position = 0;

                    //avoid decrypt puzzle problem when key includes 0 char by byte array


                    UnicodeEncoding EncoderA = new UnicodeEncoding();
                    // The key bytes are the UTF-16 encoding of this string, two bytes per
                    // character, and the same bytes serve as both key and IV.
                    // decryptMessageQueueFile derives them the same way, so the two strings must
                    // stay identical or existing queue files can no longer be read.
                    byte[] key = EncoderA.GetBytes("KEY_HERE");
                    // FileMode.Create truncates an existing file, so the queue is always rewritten
                    // in full.
                    using (FileStream fsOut = new FileStream(MessageQueueFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        RijndaelManaged RMCrypto = new RijndaelManaged();
                        // Disposing the CryptoStream flushes the final padded block before the
                        // FileStream closes; this nesting of the two using blocks is what leaves
                        // the file complete.
                        using (CryptoStream csOut = new CryptoStream(fsOut, RMCrypto.CreateEncryptor(key, key), CryptoStreamMode.Write))
                        {
                            int data;
                            while ((data = MemS.ReadByte()) != -1)
                                csOut.WriteByte((byte)data);
                        }
                    }                    
                }
                return true;                
            }
            catch (Exception ex)
            {
                Log.Error("Exception encrypting message queue.", ex);
                return false;
            }
        }
        //method to decrypt the message queue file
        private static MemoryStream decryptMessageQueueFile(String MessageQueuePath)
        {
            // Decrypts the whole file into a new MemoryStream rewound to position 0, which the
            // caller owns and disposes. Returns null on any failure, such as a file written with a
            // different key.
            try
            {                
                MemoryStream memS = new MemoryStream();
              
                // FileShare.ReadWrite lets the file be opened even while another handle has it
                // open for writing.
                using (FileStream fsIN = new FileStream(MessageQueuePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    RijndaelManaged RMCrypto = new RijndaelManaged();
                    UnicodeEncoding EncoderA = new UnicodeEncoding();
                    byte[] key = EncoderA.GetBytes("KEY_HERE");
                    using (CryptoStream csIn = new CryptoStream(fsIN, RMCrypto.CreateDecryptor(key, key), CryptoStreamMode.Read))
                    {
                        {
                            int data;
                            while ((data = csIn.ReadByte()) != -1)
                                memS.WriteByte((byte)data);
                        }
                    }                    
                    memS.Position = 0;
                }
                return memS;               
            }
            catch (Exception ex)
            {
                Log.Error("Exception decrypting message queue.", ex);
                return null;
            }
        }

        //Method to resend any RENVOVIK messages stored in the queue
        public static void SendAnyQueuedRenvovikMessages(String AppState)
        {
            // Replays each queued message once, keeps the failures in their stored form, and then
            // rewrites or deletes the file. The mutex is held throughout, network calls included,
            // so QueueMessage callers wait until the whole run finishes.
            try
            {
                Log.Debug("Starting SendAnyQueuedRenvovikMessages");
                MessageQueueInUseMutex.WaitOne();
                Log.Debug("After Mutex in SendAnyQueuedRenvovikMessages");
                String MessageQueuePath = Path.Combine(k.File.AppDataPath, "MessageQueue.bin");
                if (File.Exists(MessageQueuePath))
                {
                    var oneMessageList = new MessageQueue();
                    //store the NameValeCollection in a serializable list
                    //NVC class can be used to store serializable list
                    var serializer = new XmlSerializer(oneMessageList.GetType());

                    // A failed decryption yields null, and Deserialize throws; the outer catch
                    // logs that and leaves the file untouched.
                    using (MemoryStream memstream = decryptMessageQueueFile(MessageQueuePath))
                        oneMessageList = (MessageQueue)serializer.Deserialize(memstream);

                    // With an empty list nothing is sent, and the file is neither rewritten nor
                    // deleted.
                    if (oneMessageList.Messages.Count > 0)
                    {
                        MessageQueue newMessageQueue = new MessageQueue();
                        newMessageQueue.Messages = new List<List<NameValue>>();
                        // The count is rebuilt from the messages that fail again, not carried
                        // over.
                        newMessageQueue.NumOfMessagesQueued = 0;
                        newMessageQueue.LastServiceRestartTime = oneMessageList.LastServiceRestartTime;

                        foreach (var info in oneMessageList.Messages)
                        {
                            //Resend everything that was not successful and re-queue again
                            //send the message to the RENVOVIK server that was previously queued
                            Action sendAction = null;
                            var queryStringParameters = new System.Collections.Specialized.NameValueCollection();
                            bool success = false;
                            foreach (var info2 in info)
                            {
                                // ts and hmac are dropped because CreateRenvovikRequest adds them
                                // again; keeping them would give those keys second values.
                                if (info2.Name == "ts") //remove timestamps so can be rehashed and resent
                                    continue;
                                else if (info2.Name == "hmac")  //remove hmac so can be rehashed and resent
                                    continue;
                                else
                                    queryStringParameters.Add(info2.Name, info2.Value);
                            }
                            
                            try
                            {
                                // sendAction is declared inside the loop, so it is null here on
                                // every pass and a new lambda is built for each message. The
                                // lambda sets success, which stays false if the action never runs
                                // or throws.
                                if (sendAction == null)
                                    sendAction = () => success = sendMessage(queryStringParameters);

                                // The send runs through Impersonator.RunImpersonated, and any
                                // exception that comes out of it is caught below and counts as a
                                // failure.
                                Impersonator.RunImpersonated(sendAction, string.Format("Logging queued message", new object[0]));
                            }
                            catch (WebException exWeb)
                            {
                                Log.Error("Web Exception logging queued event.", exWeb);
                                //device is not connected to the internet.
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Exception logging queued event.", ex);
                            }

                            if (success == true)
                            {
                                // no need to add  queued message back
                            }
                            else
                            {
                                // The original entry is re-added with its old ts and hmac still in
                                // it; they are stripped again on the next replay.
                                newMessageQueue.NumOfMessagesQueued++;
                                newMessageQueue.Messages.Add(info);
                            }                            
                        }

                        if (newMessageQueue.NumOfMessagesQueued > 0)
                        {
                            // A restart happens only when messages remain, more than 24 hours have
                            // passed since LastServiceRestartTime, and AppState is exactly
                            // UpToDate; a timestamp 25 hours old gives TotalHours 25, which is
                            // more than 24. The timestamp is reset and saved first, so the next
                            // check starts a new 24-hour window.
                            if (DateTime.Now.Subtract(newMessageQueue.LastServiceRestartTime).TotalHours > 24 && AppState == "UpToDate")
                            {
                                Log.Debug("Unable to send queued RENVOVIK message in the last 24 hours - restarting Windows Service");
                                newMessageQueue.LastServiceRestartTime = DateTime.Now;
                                encryptMessageQueueFile(newMessageQueue, MessageQueuePath);
                                // If the task cannot be registered, the service is not stopped,
                                // and control falls through to save the queue as usual.
                                if (createRestartServiceTask())
                                {
                                    Thread.Sleep(2000);
                                    //make sure service is not running before attempting to start it as Windows will make the service state paused instead of running.
                                    Process proc = new Process();
                                    proc.StartInfo.UseShellExecute = false;//false to redirect, true for explicit shell/cmd.exe usage
                                    proc.StartInfo.CreateNoWindow = true;
                                    proc.StartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
                                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                    proc.StartInfo.FileName = "cmd";
                                    // Stops the Windows service named PrisaRix through cmd and
                                    // waits for net stop to exit; the task from
                                    // createRestartServiceTask is set to start it again about two
                                    // minutes later.
                                    proc.StartInfo.Arguments = "/C net stop \"PrisaRix\"";
                                    proc.Start();
                                    proc.WaitForExit();
                                    
                                    // The queue was already saved above, so returning here only
                                    // skips the second save; the finally block still releases the
                                    // mutex.
                                    return;
                                }
                            }
                            Log.Debug("Encrypting message file");
                            encryptMessageQueueFile(newMessageQueue, MessageQueuePath);
                        }
                        else
                        {
                            try
                            {
                                // Every message was delivered, so the file is removed rather than
                                // left empty.
                                File.Delete(MessageQueuePath);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Exception trying to delete the message queue .", ex);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("Exception logging event .", ex);
            }
            finally
            {
                Log.Debug("Releasing MessageQueueInUse in SendAnyQueuedRenvovikMessages");
                // Released after the early return and after errors as well.
                MessageQueueInUseMutex.ReleaseMutex();
            }
          }

        /// <summary>
        /// Sends one replayed message with the API key and secret from k, not those of the original
        /// event, and with an empty service tag. Returns true only on HTTP 200 and lets exceptions,
        /// including WebException for error statuses, propagate to SendAnyQueuedRenvovikMessages.
        /// </summary>
        private static Boolean sendMessage(NameValueCollection queryStringParameters)
        {
            var request = CreateRenvovikRequest(LogEventUrlBase, queryStringParameters, k.RenvovikApiKey, k.DSK, "");
            Stopwatch sw = new Stopwatch();
            sw.Start();
            var response = (HttpWebResponse)request.GetResponse();
            sw.Stop();
            using (response) // frees the connection; without it the third event waits for one
            if (response.StatusCode == HttpStatusCode.OK)
            {
                Log.DebugFormat("Successfully logged queued event; Response received in {0}ms.", sw.ElapsedMilliseconds);
                return true;
            }
            else
            {
                Log.WarnFormat("Failed to log queued event; HTTP Status Code {0}; Response received in {1}ms", response.StatusCode, sw.ElapsedMilliseconds);
                return false;
            }
        }

        /// <summary>
        /// Uses the Task Scheduler COM API to register a root-folder task named DURestartTask that
        /// runs net start PrisaRix as local system, then runs it. On any failure it logs and
        /// returns false.
        /// </summary>
        private static Boolean createRestartServiceTask()
        {
            try
            {
                TaskScheduler.TaskSchedulerClass scheduler = new TaskScheduler.TaskSchedulerClass();
                // Null arguments connect to the local machine with the current account's
                // credentials.
                scheduler.Connect(null, null, null, null);
                TaskScheduler.ITaskFolder folder = scheduler.GetFolder(@"\");

                // Hidden tasks are included so an existing DURestartTask is found even if it is
                // hidden; it is deleted before the new definition is registered.
                TaskScheduler.IRegisteredTaskCollection registeredTaskCollection = folder.GetTasks((int)TaskScheduler._TASK_ENUM_FLAGS.TASK_ENUM_HIDDEN);
                foreach (TaskScheduler.IRegisteredTask iTask in registeredTaskCollection)
                {
                    if (iTask.Name == "DURestartTask")
                    {
                        folder.DeleteTask(iTask.Name, 0);
                        break;
                    }
                }

                TaskScheduler.ITaskDefinition taskDefinition = scheduler.NewTask(0);
                taskDefinition.RegistrationInfo.Author = "Torritix Inc.";
                taskDefinition.RegistrationInfo.Description = "Torritix Update Restart";
                // The s format gives a sortable local time without an offset.
                taskDefinition.RegistrationInfo.Date = String.Format("{0:s}", DateTime.Now);
                taskDefinition.Principal.DisplayName = "Torritix Update";
                taskDefinition.Principal.Id = "System";
                taskDefinition.Principal.GroupId = "S-1-5-18";  //local system
                taskDefinition.Principal.RunLevel = TaskScheduler._TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST;

                // Both battery settings are off, so battery power does not prevent the task from
                // starting or stop it once running.
                taskDefinition.Settings.DisallowStartIfOnBatteries = false;
                taskDefinition.Settings.StopIfGoingOnBatteries = false;
                taskDefinition.Settings.DeleteExpiredTaskAfter = "PT1M"; //delete task if not run after 1 minute

                TaskScheduler.IExecAction ExecAction = (TaskScheduler.IExecAction)taskDefinition.Actions.Create(TaskScheduler._TASK_ACTION_TYPE.TASK_ACTION_EXEC);
                ExecAction.Id = "DURestartTask";
                ExecAction.Path = "net.exe";
                ExecAction.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // Starts the same service that SendAnyQueuedRenvovikMessages stops with net stop.
                ExecAction.Arguments = "start PrisaRix";

                TaskScheduler.ITimeTrigger TimeTrigger = (TaskScheduler.ITimeTrigger)taskDefinition.Triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_TIME);
                // The trigger window opens two minutes from now and closes five minutes after
                // that, so a call at 10:00 can fire between 10:02 and 10:07; once past the end
                // boundary the task expires and is deleted after one minute.
                TimeTrigger.StartBoundary = String.Format("{0:s}", DateTime.Now.AddMinutes(2));
                TimeTrigger.EndBoundary = String.Format("{0:s}", DateTime.Now.AddMinutes(7));
                // PT5M is an ISO 8601 duration of five minutes, the longest the action may run.
                TimeTrigger.ExecutionTimeLimit = "PT5M";
                TimeTrigger.Enabled = true;
                TimeTrigger.Id = "DURestart trigger";

                // TASK_CREATE_OR_UPDATE with the service-account logon type registers the task
                // under the local-system principal defined above.
                TaskScheduler.IRegisteredTask regTask = folder.RegisterTaskDefinition("DURestartTask", taskDefinition, (int)TaskScheduler._TASK_CREATION.TASK_CREATE_OR_UPDATE, null, null, TaskScheduler._TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, "");
                // Run also starts the task immediately, independent of the time trigger; at that
                // moment the caller has not yet stopped the service.
                regTask.Run(null);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Exception scheduling Windows service restart task.", ex);
                return false;
            }
        }
    }
}
