/*
 * Wraps the storage server's REST service in blocking calls. The constructor builds the URL root
 * and one authenticated HttpClient, then tests them with a GET of servers. Every request after
 * that passes through HttpSync, which logs it, retries 500 replies, timeouts and known transient
 * texts, and returns the raw reply text. Write methods serialize a nested parameter class, parse
 * the reply, and hand failures back as an out message taken from the reply's Message field by
 * TryGetJsonMessage. Read methods use GetSimple, or pick a subtype for each list element from its
 * keys; texts that CheckResult or AnalyzeResult recognise become exceptions.
 */
using EvveVex.Executive;
using EvveVex.Executive.Scsi;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
    /// <summary>
    /// One instance holds one HttpClient with fixed default headers for its whole life. Every
    /// method blocks until its requests finish, and several sleep between attempts, so a single
    /// call can run for minutes.
    /// </summary>
    internal sealed class CRESTClient : IDisposable, ICRESTClient
    {
        /// <summary>
        /// Prepended to the log lines and to several exception texts of this class. It is a
        /// writable static, so changing it affects every instance at once.
        /// </summary>
        public static string EvveVexMessagePrefix = "EvveVex Plugin: ";

        /// <summary>
        /// The longest name the server takes for a virtual disk, snapshot or host.
        /// </summary>
        public const int EvveVexMaxObjectNameLength = 63;

        /// <summary>
        /// Counts attempts, not repeats: with 5, HttpSync runs its loop body at most five times. A
        /// 500 reply on the fifth attempt ends in an exception.
        /// </summary>
        private const int TIMEOUT_RETRY_COUNT = 5;

        /// <summary>
        /// Body of the PUT in SetMappingPreferences, which sends only these two fields. Both go out
        /// as the enum's number, because DefaultSerializerSettings adds no string enum converter.
        /// </summary>
        public class SetMappingPropertiesParams
        {
            public LogicalUnitAccess Access;
            public PreferredPathOption PreferredPath;

            public SetMappingPropertiesParams(LogicalUnitAccess access, PreferredPathOption preferredPath)
            {
                Access = access;
                PreferredPath = preferredPath;
            }
        }

        /// <summary>
        /// Body for POST hosts. The constructor always sets a Linux client type with MPIO and ALUA
        /// off, and RegisterHost offers no way to change them.
        /// </summary>
        public class RegisterHostParams
        {
            public string Name;
            public string Description;
            public ClientMachineType OperatingSystem;
            public bool MPIO;
            public bool Alua;

            public RegisterHostParams(string name, string description)
            {
                Name = name;
                Description = description;
                OperatingSystem = ClientMachineType.Linux;
                MPIO = false;
                Alua = false;
            }
        }

        /// <summary>
        /// AssignPortParams and RegisterPortParams both go to POST hosts/{id}. They differ in the
        /// Operation value and in whether Port holds an existing port's Id or a new port's name.
        /// </summary>
        public class AssignPortParams
        {
            public string Operation;
            public string Port;

            public AssignPortParams(string portId)
            {
                Operation = "AssignPort";
                Port = portId;
            }
        }

        public class RegisterPortParams
        {
            public string Operation;
            public string Port;
            public string PortType;

            public RegisterPortParams(string portName, bool isFc)
            {
                Operation = "RegisterPort";
                Port = portName;
                // isFc picks between exactly two type strings; any port that is not Fibre Channel
                // is registered as iSCSI.
                PortType = isFc ? "FibreChannel" : "iSCSI";
            }
        }

        /// <summary>
        /// The serve bodies all carry Operation "Serve" and differ only in their other fields: a
        /// host Id, a host Id with a LUN, a target and initiator port pair, or that pair with a
        /// LUN. The string overload of ServeVirtualDiskToHost posts whichever JSON it is handed.
        /// </summary>
        public class ServeVirtualDiskToHostParams
        {
            public string Operation;
            public string Host;

            public ServeVirtualDiskToHostParams(string hostId)
            {
                Operation = "Serve";
                this.Host = hostId;
            }
        }

        public class ServeVirtualDiskToHostExParams
        {
            public string Operation;
            public string TargetPort;
            public string InitiatorPort;
            public ulong LUN;

            public ServeVirtualDiskToHostExParams(string targetPortId, string initiatorPortId, ulong lun)
            {
                Operation = "Serve";
                TargetPort = targetPortId;
                InitiatorPort = initiatorPortId;
                LUN = lun;
            }
        }

        public class ServeVirtualDiskToHostEx2Params
        {
            public string Operation;
            public string TargetPort;
            public string InitiatorPort;
            public ServeVirtualDiskToHostEx2Params(string targetPortId, string initiatorPortId)
            {
                Operation = "Serve";
                TargetPort = targetPortId;
                InitiatorPort = initiatorPortId;
            }
        }

        public class SetMapstorePoolParams
        {
            public string Operation;
            public string Pool;

            public SetMapstorePoolParams(string poolId)
            {
                Operation = "SetMapStore";
                Pool = poolId;
            }
        }


        public class ServeVirtualDiskToHostWithLunParams
        {
            public string Operation;
            public string Host;
            public ulong LUN;

            public ServeVirtualDiskToHostWithLunParams(string hostId, ulong lun)
            {
                Operation = "Serve";
                this.Host = hostId;
                LUN = lun;
            }
        }

        public class UnserveVirtualDiskFromHostParams
        {
            public string Operation;
            public string Host;

            public UnserveVirtualDiskFromHostParams(string hostId)
            {
                // Unserving posts to the same virtualdisks/{id} path as serving; only the
                // Operation value and the body differ.
                Operation = "UnServe";
                this.Host = hostId;
            }
        }

        /// <summary>
        /// Always asks for a differential snapshot that is assigned to the calling user. Only the
        /// name, description, source disk and destination pool vary.
        /// </summary>
        public class CreateDiffSnapshotParams
        {
            public string Name;
            public string Description;
            public string VirtualDisk;
            public string DestinationPool;
            public SnapshotType Type;
            public bool AssignToCurrentUser;
            public CreateDiffSnapshotParams(string name, string description, string virtualDisk, string poolId)
            {
                Name = name;
                Description = description;
                VirtualDisk = virtualDisk;
                DestinationPool = poolId;
                Type = SnapshotType.Differential;
                AssignToCurrentUser = true;
            }
        }

        /// <summary>
        /// Count is always 1, so one call creates one disk. Size is sent as the string form of the
        /// physical disk's size, and the physical disk's Id goes in PhysicalDisk.
        /// </summary>
        public class CreateLinearPassthroughVirtualDiskParams
        {
            public string Name;
            public string Description;
            public string Size;
            public string SectorSize;
            public string PhysicalDisk;
            public VirtualDiskType Type;
            public int Count = 1;

            public CreateLinearPassthroughVirtualDiskParams(string name,
                                                            string description,
                                                            PhysicalDiskData physicalDisk)
            {
                Name = name;
                Description = description;
                Size = physicalDisk.Size.ToString();
                SectorSize = physicalDisk.SectorSize;
                PhysicalDisk = physicalDisk.Id;
                Type = VirtualDiskType.Linear;
                Count = 1;
            }
        }

        /// <summary>
        /// The shape TryGetJsonMessage reads replies into. Only Message is kept; when a JSON reply
        /// has no Message field, the initializer leaves it empty rather than null.
        /// </summary>
        public class JsonMessage
        {
            public string Message = "";
        }

        /// <summary>
        /// Scheme added in the constructor when the host name does not start with http or https.
        /// </summary>
        private string mHttpDefaultType = "https";

        private string mBaseRestURL = "/RestService/rest.svc/";

        private string mRestVersion = "1.0/";

        /// <summary>
        /// Shared by every request body. Output is compact JSON, and the default contract resolver
        /// keeps member names as declared, such as Operation, Host and LUN.
        /// </summary>
        private static JsonSerializerSettings DefaultSerializerSettings = new JsonSerializerSettings()
        {
            Formatting = Formatting.None,
            ContractResolver = new DefaultContractResolver(),
        };

        private IStoragePluginLogger mLogger;

        private string mUrlRoot;

        private string mHostName;
        private int mPort;

        /// <summary>
        /// Created once in the constructor and used by every request, so its default headers apply
        /// to all calls.
        /// </summary>
        private HttpClient mHttpClient = null;
        private string mUserName;
        /// <summary>
        /// HttpSync picks the HttpClient call from this value. A value outside these four creates
        /// no task, so HttpSync returns an empty string without sending anything.
        /// </summary>
        public enum HttpMethods
        {
            Get = 1, Put = 2, Post = 3, Delete = 4
        }

        /// <summary>
        /// Builds the URL root, the HttpClient and its headers, then sends a GET of servers as a
        /// connection test whose failures leave the constructor as exceptions.
        /// </summary>
        public CRESTClient(string hostname, int port, IStorageCredentials credentials, IStoragePluginLogger logger)
        {
            mHostName = hostname;
            mPort = port;
            mLogger = logger;

            // url root
            mUrlRoot = mHostName;
            var pieches = mUrlRoot.Split(new char[] { ':' });
            if (String.Compare(pieches[0], "http", true) != 0 && String.Compare(pieches[0], "https", true) != 0)
            {
                mUrlRoot = mHttpDefaultType + "://" + mHostName;
            }

            if (port > 0)
                mUrlRoot += String.Format(":{0}", port);
            mUserName = credentials.Username;
            // The handler holds the credentials for answering an authentication challenge, and the
            // Basic header set below also sends them with every request.
            var httpClientHandler = new HttpClientHandler()
            {
                Credentials = new NetworkCredential(credentials.Username, credentials.Password)
            };


            // This callback is set on the process-wide ServicePointManager, so it also governs
            // certificate checks of other connections the process makes through it. Each new
            // CRESTClient sets it again.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            if (mHttpClient != null)
            {
                mHttpClient.Dispose();
            }
            mHttpClient = new HttpClient(httpClientHandler);
            mHttpClient.DefaultRequestHeaders.Accept.Clear();
            mHttpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Basic credentials are "user:password" encoded as ISO-8859-1 bytes and then Base64.
            // Characters that code page lacks are replaced during encoding.
            Byte[] creds = Encoding.GetEncoding("ISO-8859-1").GetBytes(credentials.Username + ":" + credentials.Password);
            string encodedCredentials = Convert.ToBase64String(creds);
            mHttpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + encodedCredentials);
            mHttpClient.DefaultRequestHeaders.Add("ServerHost", "localhost");
            // The Source header reads the plugin version from CPluginImpl.Instance, which must
            // already exist when this constructor runs.
            mHttpClient.DefaultRequestHeaders.Add("Source", $"VeeamPlugin_{CPluginImpl.Instance.Info.PluginVersion}");
            // test connection
            string result = String.Empty;
            try
            {
                // GetSimple throws CStorageException for errors CheckResult recognises. It throws
                // a plain Exception carrying the exact text tested below when the reply names
                // missing authorization parameters.
                GetSimple<ServerHostData[]>("servers", out result);
            }
            catch (Exception ex)
            {
                // That case switches to a second header form: "Basic", the user name and the
                // password, separated by spaces and not encoded. The test is then repeated, and
                // its failure propagates unchanged. A password containing a comma is refused
                // before the switch. Other failures keep any message already written to result and
                // fall back to the exception text only when result is empty.
                if (ex.Message.Contains("Authorization failed, not enough parameters were passed."))
                {
                    if (credentials.Password.Contains(","))
                        throw new Exception("Password containing commas will not work with Veeam Plugin. Please Change your SSV Password and try again.");
                    mHttpClient.DefaultRequestHeaders.Remove("Authorization");
                    mHttpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + credentials.Username + " " + credentials.Password);
                    GetSimple<ServerHostData[]>("servers", out result);
                }
                else if (String.IsNullOrEmpty(result))
                    result = ex.Message;
            }
            // The out value is written to result even when GetSimple throws, and a failure thrown
            // before it is written (server unreachable, credentials rejected, a 500 on every
            // attempt) leaves its message, so any other failure of the first test is raised as a
            // CStorageException.
            if (!String.IsNullOrEmpty(result))
                throw new CStorageException("Error connecting to storage URL {0}, error: {1}",
                                            mUrlRoot, result);
        }

        /// <summary>
        /// Returns only for null or empty text; any other text leaves as an exception. Matching is
        /// done on the upper-cased text; for example, "Connection refused" becomes "Unable to
        /// connect, check port or server name" with the method name as the argument for {0}. The
        /// not-enough-parameters text is raised as a plain Exception with the exact message the
        /// constructor looks for.
        /// </summary>
        public static void CheckResult(string errorMessage, string methodName)
        {
            if (!String.IsNullOrEmpty(errorMessage))
            {
                string msg = errorMessage.ToUpper();
                if (msg.Contains("TOO MANY PARAMETERS") || msg.Contains("NOT AUTHENTICATED"))
                    errorMessage = "Authorization failed, verify that the entered user name and password are valid";
                else if (msg.StartsWith("UNKNOWN") || msg.Contains("REFUSED") || msg.Contains("COULD NOT BE RESOLVED"))
                {
                    errorMessage = "Unable to connect, check port or server name";
                }
                else if (msg.Contains("TASK WAS CANCELED"))
                    errorMessage = "Task was canceled";
                else if (msg.Contains("NOT ENOUGH PARAMETERS PASSED FOR THE AUTHORIZATION"))
                    throw new Exception("Authorization failed, not enough parameters were passed.");
                throw new CStorageException(errorMessage + ", method {0}", methodName);
            }
        }

        /// <summary>
        /// Classifies a reply or error text for HttpSync. True means try again and false means keep
        /// the text as the result. Authorization and connection texts throw CStorageException at
        /// once, so they are never retried. Every check is a substring match on the upper-cased
        /// text, except UNKNOWN, which must start it.
        /// </summary>
        private bool AnalyzeResult(string result)
        {
            if (!String.IsNullOrEmpty(result))
            {
                var msg = result.ToUpper();
                if (msg.Contains("TOO MANY PARAMETERS") || msg.Contains("NOT AUTHENTICATED"))
                    throw new CStorageException("Authorization failed, verify that the entered user name and password are valid");
                else if (msg.StartsWith("UNKNOWN") || msg.Contains("REFUSED") || msg.Contains("COULD NOT BE RESOLVED"))
                {
                    throw new CStorageException("Unable to connect, check port or server name");
                }
                else if (msg.Contains("TASK WAS CANCELED"))
                    return true;
                else if (msg.Contains("MEANINGFUL REPLY"))
                    return true; //SSV for some reson also when responding set this message....IDK why. Seems this is retryable though.
                else if (msg.Contains("EVVEVEX.EXECUTIVE.ISTORAGESERVICES IS NOT CONNECTED"))
                    return true; //Happens when SANSeen launches, shortly after esxi host resets - plugin retryes and it suceeds
                else if (msg.Contains("ERROR OCCURRED DURING CLOSE"))
                    return true; //Some intermitent message
            }

            return false;
        }

        /// <summary>
        /// Returns the raw GET reply, with error bodies returned as text. Exceptions come only from
        /// HttpSync itself.
        /// </summary>
        public string GetCommand(string command)
        {
            return HttpSync(command, HttpMethods.Get, null);
        }

        /// <summary>
        /// Logs the full request body at info level once per call, before the first attempt, and
        /// returns it. Headers are not logged.
        /// </summary>
        string UltimateLogCommand(string url, HttpMethods method, HttpContent content)
        {
            string contentString = "";
            if (content != null)
            {
                contentString = Task.Run(async () => await content.ReadAsStringAsync()).GetAwaiter().GetResult();
            }
            mLogger.Message(EStoragePluginLogLevels.SPL_INFO, EvveVexMessagePrefix + "REST call: url: {0}, method: {1}, content: {2}", url, method, contentString);
            return contentString;
        }

        /// <summary>
        /// Logs the full reply at info level. While a 500 is being retried, a short note is logged
        /// in place of the body.
        /// </summary>
        void UltimateLogResult(string url, string result)
        {
            mLogger.Message(EStoragePluginLogLevels.SPL_INFO, EvveVexMessagePrefix + "REST call: url: {0}, result: {1}", url, result);
        }

        /// <summary>
        /// Returns the reply body as text for every status code except 500, and callers decide
        /// success by parsing it. A 500 on the last attempt, an exception with an inner message on
        /// the last attempt, or an authorization or connection text found by AnalyzeResult ends in
        /// CStorageException. Other failures come back as error text in the result. The 50-second
        /// waits between attempts mean five attempts can take over three minutes.
        /// </summary>
        public string HttpSync(string urlCommand, HttpMethods method, HttpContent content)
        {
            string result = "";
            HttpResponseMessage response = null;
            var retry = TIMEOUT_RETRY_COUNT;
            var url = mUrlRoot + mBaseRestURL + mRestVersion + urlCommand;
            // The content is read to a string once, before the loop, and the HttpContent passed in
            // is never sent itself. GET and DELETE send no body, so for them the content is only
            // logged.
            var body = UltimateLogCommand(url, method, content);
            // retry is decremented in the loop test, so inside the body it holds the attempts left
            // after this one: 4 on the first pass and 0 on the fifth. Failures on that fifth pass
            // turn into exceptions.
            while (retry-- > 0)
            {
                var isStatError = false;
                result = "";
                var needRetry = false;
                try
                {
                    Task<HttpResponseMessage> task = null;
                    if (method == HttpMethods.Post)
                    {
                        // Task.Run starts the async call on the thread pool before blocking, so
                        // the awaited continuation does not need the caller's synchronization
                        // context. The .NET Framework's HttpClient disposes the content it has sent
                        // (Mono's does not), so each attempt sends a fresh StringContent of the body,
                        // as the callers build theirs.
                        task = Task.Run(async () => await mHttpClient.PostAsync(url, new StringContent(body)));
                    }
                    if (method == HttpMethods.Put)
                        task = Task.Run(async () => await mHttpClient.PutAsync(url, new StringContent(body)));
                    if (method == HttpMethods.Delete)
                        task = Task.Run(async () => await mHttpClient.DeleteAsync(url));
                    if (method == HttpMethods.Get)
                        task = Task.Run(async () => await mHttpClient.GetAsync(url));
                    // task stays null only for a method outside the four values; result then stays
                    // empty and the loop ends below.
                    if (task != null)
                    {
                        // stop calling until there is a reply

                        response = task.GetAwaiter().GetResult();
                        result = Task.Run(async () => await response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
                        // Only 500 counts as a failure here. Other codes such as 404 fall through
                        // with their body as the result, to be judged by AnalyzeResult and then by
                        // the caller.
                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            if (retry <= 0)
                                throw new CStorageException(EvveVexMessagePrefix + "Error from REST calling {0}: code {1}.",
                                                url, response.StatusCode);
                            else
                            {
                                UltimateLogResult(url, "InternalServerError detected, retrying...");
                                needRetry = true;
                                isStatError = true;
                            }
                        }
                        else
                        {
                            UltimateLogResult(url, result);
                        }
                    }
                }
                catch (TaskCanceledException tce)
                {
                    result = String.Format("REST TaskCanceledException in HttpSync: URL {0}, method {1}, requested {2}, message: {3}",
                                            urlCommand, method.ToString(), tce.CancellationToken.IsCancellationRequested, tce.Message);
                    needRetry = true;
                }
                catch (Exception e)
                {
                    // The CStorageException thrown by the 500 branch above passes straight out.
                    if (e is CStorageException)
                        throw e;
                    // The message two levels in is checked before the one a level in. An
                    // HttpClient send error nests the transport error that way, so a refused
                    // connection's socket message containing REFUSED makes AnalyzeResult throw at
                    // once.
                    if (!String.IsNullOrEmpty(e.InnerException?.Message))
                    {
                        if (!String.IsNullOrEmpty(e.InnerException?.InnerException?.Message))
                            needRetry = AnalyzeResult(e.InnerException.InnerException.Message);
                        if (!needRetry)
                            needRetry = AnalyzeResult(e.InnerException.Message);
                        result = String.Format(" HttpSync: URL {0}, method {1}, Error {2}, inner exception {3}.",
                                                urlCommand, method.ToString(), e.Message, e.InnerException);
                        if (retry <= 0)
                            throw new CStorageException(EvveVexMessagePrefix + "Error from REST {0}", result);
                    }
                    else
                        result = String.Format(" HttpSync: URL {0}, method {1}, Error {2}.", urlCommand, method.ToString(), e.Message);
                }

                // Texts not already marked for retry are scanned too, which covers reply bodies.
                // For example, a body saying the storage services are not connected is retried.
                // The URL and method are added so that text returned after the last attempt names
                // its source.
                if (!needRetry)
                {
                    needRetry = AnalyzeResult(result);
                    if (needRetry)
                        result = String.Format(" HttpSync: URL {0}, method {1}, Error {2}", urlCommand, method.ToString(), result);
                }

                if (!needRetry)
                    break;

                // Logs the status code after a 500, otherwise the error text.
                mLogger.Warning(EvveVexMessagePrefix + "Retry REST operation after {0}", !isStatError ? result : response?.StatusCode.ToString());
                // 50 seconds; the wait also follows a last attempt that asked for a retry, just
                // before the loop ends.
                System.Threading.Thread.Sleep(50000);
            }

            return result;
        }

        /// <summary>
        /// Creates one linear pass-through virtual disk with the size, sector size and Id of
        /// passThroughDisk. The server replies with an array and only its first element is
        /// returned. An empty array or a first Id that is null or empty is an error.
        /// </summary>
        public VirtualDiskData CreateLinearPassthroughVirtualDisk(string name,
                                         string description,
                                         EvveVexDiskData passThroughDisk,
                                         out string errorMessage)
        {
            errorMessage = "";
            // EvveVexDiskData is accepted where the parameter class takes PhysicalDiskData;
            // GetPhysicalDiskData stores it in a PhysicalDiskData variable, so it is assignable.
            HttpContent querie = new StringContent(JsonConvert.SerializeObject(new CreateLinearPassthroughVirtualDiskParams(name, description, passThroughDisk),DefaultSerializerSettings));
            mLogger.Message(EvveVexMessagePrefix + "REST call: CreateLinearPassthroughVirtualDisk {0}", name);

             var res = HttpSync("virtualdisks", HttpMethods.Post, querie);

            VirtualDiskData[] result = null;
            // Parse failures are swallowed on purpose. An error reply is an object, not an array,
            // so it fails here and is then read by TryGetJsonMessage below.
            try
            {
                result = JsonConvert.DeserializeObject<VirtualDiskData[]>(res);
            }
            catch
            {
            }

            if (result == null || result.Length == 0 || String.IsNullOrEmpty(result[0].Id))
            {
                errorMessage = TryGetJsonMessage(res);
                return null;
            }

            return result.First();
        }

        /// <summary>
        /// Posts a differential snapshot of virtualDiskId into poolId. A reply without
        /// SourceLogicalDiskId is an error. While the returned TimeStamp is still
        /// DateTime.MinValue, it re-reads all snapshots up to 10 times, one second apart, and swaps
        /// in the entry with the same Id. After ten tries the snapshot is returned with its
        /// timestamp unset and no error.
        /// </summary>
        public SnapshotData CreateDiffSnapshot(string name,
                                               string description,
                                               string virtualDiskId,
                                               string poolId,
                                               out string errorMessage)
        {
            errorMessage = "";
            HttpContent querie = new StringContent(JsonConvert.SerializeObject(new CreateDiffSnapshotParams(name, description, virtualDiskId, poolId), DefaultSerializerSettings));
            mLogger.Message(EvveVexMessagePrefix + "REST call: CreateDiffSnapshot {0}", name);

            var res = HttpSync("snapshots", HttpMethods.Post, querie);

            SnapshotData result = null;
            int i = 1;
            string localError = "";
            try
            {
                result = JsonConvert.DeserializeObject<SnapshotData>(res);
                if (result == null || result.SourceLogicalDiskId == null)
                {
                    errorMessage = TryGetJsonMessage(res);
                    return null;
                }

                while (i <= 10 && result.TimeStamp.CompareTo(DateTime.MinValue) == 0)
                {
                    Thread.Sleep(1000);
                    mLogger.Message(EvveVexMessagePrefix + "RETRY {0} for snapshot get on -ve timestamp.", i);

                    localError = "";
                    // GetSnapshots throws through CheckResult on a recognised error. Out values
                    // are written before the throw, so localError then holds that message, and the
                    // catch below prefers it to the create reply.
                    var ss = GetSnapshots(out localError);
                    if (ss != null)
                    {
                        foreach (var s in ss)
                        {
                            if (result.Id == s.Id)
                            {
                                result = s;
                                break;
                            }
                        }
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                if (localError.IsNullOrEmpty())
                {
                    errorMessage = TryGetJsonMessage(res);
                }
                else
                {
                    errorMessage = localError;
                }
                errorMessage = errorMessage + " " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Posts a Linux host with the given name. A reply that parses as a client host with a
        /// HostName is success; anything else returns null with the reply's Message.
        /// </summary>
        public ClientHostData RegisterHost(string hostName,
                                     string description,
                                     out string errorMessage)
        {
            errorMessage = "";
            var querie = new StringContent(JsonConvert.SerializeObject(new RegisterHostParams(hostName, description), DefaultSerializerSettings));
            mLogger.Message(EvveVexMessagePrefix + "REST call: RegisterHost {0}", hostName);
            var res = HttpSync("hosts", HttpMethods.Post, querie);
            ClientHostData result = null;
            try
            {
                result = JsonConvert.DeserializeObject<ClientHostData>(res);
            }
            catch (Exception ex)
            {
            }

            if (result != null && result.HostName != null)
                return result;
            errorMessage = TryGetJsonMessage(res);
            return null;
        }

        /// <summary>
        /// Posts to hosts/{host.Id} with the existing port's Id. A reply that parses as a port with
        /// an Id is success; anything else returns null with the reply's Message.
        /// </summary>
        public ScsiPortData AssignPortToHost(HostData host,
                                    ScsiPortData port,
                                    out string errorMessage)
        {
            errorMessage = "";
            HttpContent querie = new StringContent(JsonConvert.SerializeObject(new AssignPortParams(port.Id), DefaultSerializerSettings));
            mLogger.Message(EvveVexMessagePrefix + "REST call: AssignPortToHost host: {0}, port: {1}", host.HostName, port.Alias);
            var res = HttpSync("hosts/" + host.Id, HttpMethods.Post, querie);
            ScsiPortData result = null;
            try
            {
                result = JsonConvert.DeserializeObject<ScsiPortData>(res);
            }
            catch (Exception ex)
            {
            }

            if (result != null && result.Id != null)
                return result;
            errorMessage = TryGetJsonMessage(res);
            return null;
        }

        /// <summary>
        /// Same endpoint and success rule as AssignPortToHost. Here the port is named, and isFc
        /// chooses its type.
        /// </summary>
        public ScsiPortData RegisterPortToHost(HostData host,
                                     string portName,
                                     bool isFc,
                                     out string errorMessage)
        {
            errorMessage = "";
            HttpContent querie = new StringContent(JsonConvert.SerializeObject(new RegisterPortParams(portName, isFc), DefaultSerializerSettings));
            mLogger.Message(EvveVexMessagePrefix + "REST call: RegisterPortToHost host: {0}, port: {1}", host.HostName, portName);

            var res = HttpSync("hosts/" + host.Id, HttpMethods.Post, querie);
            ScsiPortData result = null;
            try
            {
                result = JsonConvert.DeserializeObject<ScsiPortData>(res);
            }
            catch (Exception ex)
            {
            }

            if (result != null && result.Id != null)
                return result;
            errorMessage = TryGetJsonMessage(res);
            return null;
        }

        /// <summary>
        /// Sends a PUT on the vLUN with only Access and PreferredPath. A null reply, an unreadable
        /// one or an Id that is null or empty is an error.
        /// </summary>
        public VirtualLogicalUnitData SetMappingPreferences(string vLunId,
                                              LogicalUnitAccess access,
                                              PreferredPathOption preferredPath,
                                              out string errorMessage)
        {
            var queri = JsonConvert.SerializeObject(new SetMappingPropertiesParams(access, preferredPath), DefaultSerializerSettings);
            errorMessage = "";
            VirtualLogicalUnitData result = null;
            HttpContent querie = new StringContent(queri);
            mLogger.Message(EvveVexMessagePrefix + "REST call: SetMappingPreferences vLunId: {0}, access: {1}", vLunId, access);
            // PUT, unlike the other writes, which POST; the vLUN Id is part of the path.
            var res = HttpSync("virtuallogicalunits/" + vLunId, HttpMethods.Put, querie);
            bool hasError = false;
            try
            {
                result = JsonConvert.DeserializeObject<VirtualLogicalUnitData>(res);
                if (result == null || String.IsNullOrEmpty(result.Id))
                    hasError = true;
            }
            catch (Exception ex)
            {
                hasError = true;
            }

            if (!hasError)
                return result;
            errorMessage = TryGetJsonMessage(res);
            return null;
        }

        /// <summary>
        /// Posts Operation SetMapStore with the pool Id to servers/{serverId}. A reply that parses
        /// as a server with an Id is success.
        /// </summary>
        public ServerHostData SetMapstorePool(string serverId,
                                              string poolId,
                                              out string errorMessage)
        {
            var queri = JsonConvert.SerializeObject(new SetMapstorePoolParams(poolId), DefaultSerializerSettings);
            errorMessage = "";
            ServerHostData result = null;
            HttpContent querie = new StringContent(queri);
            mLogger.Message(EvveVexMessagePrefix + "REST call: SetMapstorePool serverID: {0}, poolId: {1}", serverId, poolId);
            var res = HttpSync("servers/" + serverId, HttpMethods.Post, querie);
            try
            {
                result = JsonConvert.DeserializeObject<ServerHostData>(res);
            }
            catch (Exception ex)
            {
            }

            if (result != null && result.Id != null)
                return result;
            errorMessage = TryGetJsonMessage(res);
            return null;
        }

        /// <summary>
        /// The three typed overloads only build the JSON body and pass it to the string overload.
        /// The bodies carry target and initiator port Ids with a LUN, the same pair without one, or
        /// a host Id.
        /// </summary>
        public List<VirtualLogicalUnitData> ServeVirtualDiskToHost(VirtualDiskData virtuallDisk, string targetPortId, string initiatorPortId, ulong lun, out string errorMessage)
        {
            var queri = new ServeVirtualDiskToHostExParams(targetPortId, initiatorPortId, lun);
            return ServeVirtualDiskToHost(virtuallDisk, JsonConvert.SerializeObject(queri, DefaultSerializerSettings), out errorMessage);
        }

        public List<VirtualLogicalUnitData> ServeVirtualDiskToHost(VirtualDiskData virtualDisk, string targetPortId, string initiatorPortId, out string errorMessage)
        {
            var queri = new ServeVirtualDiskToHostEx2Params(targetPortId, initiatorPortId);
            return ServeVirtualDiskToHost(virtualDisk,JsonConvert.SerializeObject(queri, DefaultSerializerSettings), out errorMessage);
        }

        public List<VirtualLogicalUnitData> ServeVirtualDiskToHost(VirtualDiskData virtuallDisk, HostData host, out string errorMessage)
        {
            var queri = JsonConvert.SerializeObject(new ServeVirtualDiskToHostParams(host.Id), DefaultSerializerSettings);
            return ServeVirtualDiskToHost(virtuallDisk, queri, out errorMessage);
        }

        /// <summary>
        /// Posts the body to virtualdisks/{id}. The reply is read as a list of vLUNs first; if that
        /// fails, it is read as a single vLUN and wrapped in a one-item list. A single object
        /// without an Id, or a reply that fits neither shape, returns null with the reply's
        /// Message.
        /// </summary>
        public List<VirtualLogicalUnitData> ServeVirtualDiskToHost(VirtualDiskData virtuallDisk, string paramString, out string errorMessage)
        {
            errorMessage = "";
            var result = new List<VirtualLogicalUnitData>();
            HttpContent querie = new StringContent(paramString);
            mLogger.Message(EvveVexMessagePrefix + "REST call: ServeVirtualDiskToHost virtuallDisk: {0}, paramString: {1}",
                              virtuallDisk.Alias, paramString);

            var res = HttpSync("virtualdisks/" + virtuallDisk.Id, HttpMethods.Post, querie);
            try
            {
                result = JsonConvert.DeserializeObject<List<VirtualLogicalUnitData>>(res);
            }
            catch (Exception ex)
            {
                try
                {
                    var vlun = JsonConvert.DeserializeObject<VirtualLogicalUnitData>(res);
                    // The bare throw rethrows the outer list-parsing exception into the catch
                    // below, so an Id-less single object is handled like an unreadable reply.
                    if (vlun.Id == null)
                        throw;
                    else
                        result.Add(vlun);
                }
                catch (Exception ex2)
                {
                    errorMessage = TryGetJsonMessage(res);
                    return null;
                }
            }

            return result;
        }

        /// <summary>
        /// Success is only an empty reply. Each of up to 10 attempts, one second apart, is a full
        /// HttpSync with its own retries, so a lasting error can take many minutes before the last
        /// non-empty reply becomes errorMessage.
        /// </summary>
        public bool UnserveVirtualDiskFromHost(VirtualDiskData virtuallDisk,
                                       HostData host,
                                       out string errorMessage)
        {
            errorMessage = "";
            var queri = new UnserveVirtualDiskFromHostParams(host.Id);
            int i = 0;
            var paramString = JsonConvert.SerializeObject(queri, DefaultSerializerSettings);
            mLogger.Message(EvveVexMessagePrefix + "REST call: UnserveVirtualDiskFromHost virtuallDisk: {0}, host: {1}", virtuallDisk.Alias, host.HostName);
            string res = "";
            while (i < 10) //SSV returns blank response but operation is succesful, so we retry if result is NOT blank
            {
                HttpContent querie = new StringContent(paramString);
                res = HttpSync("virtualdisks/" + virtuallDisk.Id, HttpMethods.Post, querie);
                if (String.IsNullOrEmpty(res))
                    break;
                mLogger.Message(EvveVexMessagePrefix + "RETYRING....REST call: UnserveVirtualDiskFromHost virtuallDisk: {0}, host: {1},Attempt: {2}", virtuallDisk.Alias, host.HostName, i);
                i++;
                System.Threading.Thread.Sleep(1000);
            }

            if (!String.IsNullOrEmpty(res))
            {
                errorMessage = TryGetJsonMessage(res);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends DELETE to virtuallogicalunits/{id}; HttpSync sends no body with DELETE, so the
        /// empty content is only logged. An empty reply means success, and any text is read as an
        /// error.
        /// </summary>
        public bool DeleteVlun(VirtualLogicalUnitData vlun,
                               out string errorMessage)
        {
            errorMessage = "";
            HttpContent querie = new StringContent("");
            mLogger.Message(EvveVexMessagePrefix + "REST call: DeleteVlun vlun Id: {0}", vlun.Id);
            var res = HttpSync("virtuallogicalunits/" + vlun.Id, HttpMethods.Delete, querie);
            if (!String.IsNullOrEmpty(res))
            {
                errorMessage = TryGetJsonMessage(res);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same empty-reply rule as DeleteVlun, for virtualdisks/{id}, with failure reported only
        /// through errorMessage.
        /// </summary>
        public void DeleteVirtualDisk(string virtualDiskId,
                              out string errorMessage)
        {
            errorMessage = "";
            HttpContent querie = new StringContent("");
            mLogger.Message(EvveVexMessagePrefix + "REST call: DeleteVirtualDisk virtuallDiskId: {0}", virtualDiskId);
            var res = HttpSync("virtualdisks/" + virtualDiskId, HttpMethods.Delete, querie);
            if (!String.IsNullOrEmpty(res))
            {
                errorMessage = TryGetJsonMessage(res);
            }
        }

        /// <summary>
        /// Same empty-reply rule as DeleteVlun, for hosts/{id}.
        /// </summary>
        public void UnregisterHost(string hostId,
                                    out string errorMessage)
        {
            errorMessage = "";
            HttpContent querie = new StringContent("");
            mLogger.Message(EvveVexMessagePrefix + "REST call: UnregisterHost hostId: {0}", hostId);
            string res = HttpSync("hosts/" + hostId, HttpMethods.Delete, querie);
            if (!String.IsNullOrEmpty(res))
            {
                errorMessage = TryGetJsonMessage(res);
            }
        }

        /// <summary>
        /// GETs endpoint and deserializes the whole reply as T. If that fails, the reply's Message
        /// goes through CheckResult, which throws for any non-empty text. So on a normal return
        /// errorMessage is always empty, and a failure shows only as default(T), such as null for
        /// arrays and lists.
        /// </summary>
        private T GetSimple<T>(string endpoint, out string errorMessage)
        {
            errorMessage = "";
            var result = GetCommand(endpoint);
            try
            {
                return JsonConvert.DeserializeObject<T>(result);
            }
            catch (Exception ex)
            {
                errorMessage = TryGetJsonMessage(result);
                CheckResult(errorMessage, "Get " + endpoint);
            }
            return default(T);
        }

        public DiskPoolPerformance[] GetPoolPerformance(string id, out string errorMessage)
        {
            return GetSimple<DiskPoolPerformance[]>("performance/" + id, out errorMessage);
        }

        public VirtualDiskData[] GetVirtualDisks(out string errorMessage)
        {
            return GetSimple<VirtualDiskData[]>("VirtualDisks", out errorMessage);
        }

        /// <summary>
        /// Reads the list as untyped items and picks a subtype for each from its keys, in order:
        /// RetentionTime gives a stream disk, then PhysicalDiskId pass-through, then PoolId pool,
        /// otherwise the base type. An item with several of these keys takes the first match, and
        /// keys match case-sensitively. When the error text is empty, the disks read so far are
        /// returned rather than null.
        /// </summary>
        public List<LogicalDiskData> GetLogicalDisks(out string errorMessage)
        {
            errorMessage = "";
            var result = new List<LogicalDiskData>();
            var data = "";
            data = GetCommand("LogicalDisks");
            try
            {
                var items = JsonConvert.DeserializeObject<List<object>>(data);
                foreach (var item in items)
                {
                    LogicalDiskData lunit;
                    // Each item is a parsed JSON object whose ToString gives its JSON text. That
                    // text is parsed twice more: once as a dictionary to inspect its keys, and
                    // once as the chosen type.
                    var itemX = item.ToString();
                    var analyze = JsonConvert.DeserializeObject<Dictionary<string, object>>(itemX);
                    if (analyze.ContainsKey("RetentionTime"))
                        lunit = JsonConvert.DeserializeObject<StreamLogicalDiskData>(itemX);
                    else if (analyze.ContainsKey("PhysicalDiskId"))
                        lunit = JsonConvert.DeserializeObject<PassThroughLogicalDiskData>(itemX);
                    else if (analyze.ContainsKey("PoolId"))
                        lunit = JsonConvert.DeserializeObject<PoolLogicalDiskData>(itemX);
                    else
                        lunit = JsonConvert.DeserializeObject<LogicalDiskData>(itemX);
                    result.Add(lunit);
                }
            }
            catch (Exception ex)
            {
                errorMessage = TryGetJsonMessage(data);
                CheckResult(errorMessage, "GetLogicalDisks");
            }
            return result;
        }

        public ServerHostGroupData[] GetServerGroups(out string errorMessage)
        {
            return GetSimple<ServerHostGroupData[]>("servergroups", out errorMessage);
        }

        public VirtualLogicalUnitData[] GetVirtualLogicalUnits(out string errorMessage)
        {
            return GetSimple<VirtualLogicalUnitData[]>("virtuallogicalunits", out errorMessage);
        }

        public VirtualTargetDeviceData[] GetVirtualTargetDevices(out string errorMessage)
        {
            return GetSimple<VirtualTargetDeviceData[]>("targetdevices", out errorMessage);
        }

        public List<ScsiPortData> GetPorts(out string errorMessage)
        {
            errorMessage = "";
            string data = "";
            var result = new List<ScsiPortData>();
            data = GetCommand("ports");
            try
            {
                var items = JsonConvert.DeserializeObject<List<object>>(data);
                foreach (var item in items)
                {
                    ScsiPortData port;
                    var itemX = item.ToString();
                    var analyze = JsonConvert.DeserializeObject<Dictionary<string, object>>(itemX);
                    // Json.NET stores a JSON integer in an object slot as a 64-bit integer, hence
                    // the cast through long. An item without PortType, or with a non-integer one,
                    // throws and sends the whole call down the error path.
                    switch ((ScsiPortType)(int)(long)analyze["PortType"])
                    {
                        case ScsiPortType.FibreChannel:
                            // Within each port type the keys are tested in order, and the first
                            // one present decides the subclass; ports of any other type use the
                            // base class.
                            if (analyze.ContainsKey("CapabilityInfo"))
                                port = JsonConvert.DeserializeObject<ServerFcPortData>(itemX);
                            else
                                port = JsonConvert.DeserializeObject<FcPortData>(itemX);
                            break;

                        case ScsiPortType.iSCSI:
                            if (analyze.ContainsKey("CapabilityInfo"))
                                port = JsonConvert.DeserializeObject<ServeriScsiPortData>(itemX);
                            else if (analyze.ContainsKey("InitiatorPortals"))
                                port = JsonConvert.DeserializeObject<ServerMSiScsiInitiatorData>(itemX);
                            else if (analyze.ContainsKey("RoleCapability"))
                                port = JsonConvert.DeserializeObject<ServerScsiPortData>(itemX);
                            else
                                port = JsonConvert.DeserializeObject<ScsiPortData>(itemX);
                            break;

                        default:
                            port = JsonConvert.DeserializeObject<ScsiPortData>(itemX);
                            break;
                    }
                    result.Add(port);
                }
            }
            catch (Exception ex)
            {
                errorMessage = TryGetJsonMessage(data);
                CheckResult(errorMessage, "GetPorts");
                // When CheckResult does not throw, because the error text is empty, the call
                // returns null rather than a partial list.
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Appends the servers to the caller's list and returns that same list; GetHosts relies on
        /// this to gather servers and clients into one list.
        /// </summary>
        public List<HostData> GetServers(List<HostData> list, out string errorMessage)
        {
            var servers = GetSimple<ServerHostData[]>("servers", out errorMessage);
            foreach (var server in servers)
                list.Add(server);
            return list;
        }

        public List<HostData> GetClients(List<HostData> list, out string errorMessage)
        {
            var clients = GetSimple<ClientHostData[]>("hosts", out errorMessage);
            foreach (var client in clients)
                list.Add(client);
            return list;
        }

        /// <summary>
        /// Servers come first in the list, then client hosts. The two error texts are joined
        /// without a separator, though both are empty whenever GetSimple returns normally.
        /// </summary>
        public List<HostData> GetHosts(out string errorMessage)
        {
            List<HostData> result = new List<HostData>();
            result = GetServers(result, out errorMessage);
            string emtoo;
            result = GetClients(result, out emtoo);
            errorMessage += emtoo;
            return result;
        }

        public SnapshotData[] GetSnapshots(out string errorMessage)
        {
            return GetSimple<SnapshotData[]>("snapshots", out errorMessage);
        }

        public DiskPoolData[] GetPools(out string errorMessage)
        {
            return GetSimple<DiskPoolData[]>("pools", out errorMessage);
        }

        /// <summary>
        /// Uses the same item-by-item subtype choice as GetLogicalDisks. When the error text is
        /// empty, it returns null instead of throwing.
        /// </summary>
        public List<PhysicalDiskData> GetPhysicalDiskData(out string errorMessage)
        {
            errorMessage = "";
            var result = new List<PhysicalDiskData>();
            var data = "";
            data = GetCommand("physicaldisks");
            try
            {
                var items = JsonConvert.DeserializeObject<List<object>>(data);
                foreach (var item in items)
                {
                    PhysicalDiskData pd;
                    var itemX = item.ToString();
                    var analyze = JsonConvert.DeserializeObject<Dictionary<string, object>>(itemX);
                    // The first matching key decides: VirtualDiskId gives EvveVexDiskData, then
                    // LocalLogicalDiskId gives MirrorDiskData.
                    if (analyze.ContainsKey("VirtualDiskId"))
                        pd = JsonConvert.DeserializeObject<EvveVexDiskData>(itemX);
                    else if (analyze.ContainsKey("LocalLogicalDiskId"))
                        pd = JsonConvert.DeserializeObject<MirrorDiskData>(itemX);
                    else
                        pd = JsonConvert.DeserializeObject<PhysicalDiskData>(itemX);
                    result.Add(pd);
                }
            }
            catch (Exception ex)
            {
                errorMessage = TryGetJsonMessage(data);
                CheckResult(errorMessage, "GetPhysicalDiskData");
                result = null; ;
            }
            return result;
        }

        public List<PortConnectionData> GetPortConnections(out string errorMessage)
        {
            errorMessage = "";
            string data = "";
            var result = new List<PortConnectionData>();
            data = GetCommand("portconnections");
            try
            {
                var items = JsonConvert.DeserializeObject<List<object>>(data);
                foreach (var item in items)
                {
                    PortConnectionData pc;
                    var itemX = item.ToString();
                    var analyze = JsonConvert.DeserializeObject<Dictionary<string, object>>(itemX);
                    // The Target key marks an iSCSI session and Present an FC connection, checked
                    // in that order; other items use the base type.
                    if (analyze.ContainsKey("Target"))
                        pc = JsonConvert.DeserializeObject<iScsiSessionData>(itemX);
                    else if (analyze.ContainsKey("Present"))
                        pc = JsonConvert.DeserializeObject<FcConnectionData>(itemX);
                    else
                        pc = JsonConvert.DeserializeObject<PortConnectionData>(itemX);
                    result.Add(pc);
                }
            }
            catch (Exception ex)
            {
                errorMessage = TryGetJsonMessage(data);
                CheckResult(errorMessage, "GetPortConnections");
                result = null;
            }
            return result;
        }

        public List<RollbackData> GetRollbacks(out string errorMessage)
        {
            return GetSimple<List<RollbackData>>("rollbacks", out errorMessage);
        }

        public List<UserData> GetUsers(out string errorMessage)
        {
            return GetSimple<List<UserData>>("users", out errorMessage);
        }

        public List<OwnershipData> GetOwnerships(out string errorMessage)
        {
            return GetSimple<List<OwnershipData>>("ownerships", out errorMessage);
        }

        /// <summary>
        /// Returns the user name from the credentials given to the constructor; no request is made.
        /// </summary>
        public string GetUserName()
        {
            return mUserName;
        }

        public List<RoleData> GetRoles(out string errorMessage)
        {
            return GetSimple<List<RoleData>>("roles", out errorMessage);
        }

        /// <summary>
        /// Reads the Message field of a JSON reply. For example, {"Message":"Pool not found"} gives
        /// "Pool not found", and a JSON object without Message gives an empty string. Text that is
        /// not JSON, or a null Message, gives "Unknown REST error: " followed by the input. A
        /// message saying the user is not authenticated by the service becomes "Invalid
        /// credentials".
        /// </summary>
        public string TryGetJsonMessage(string input)
        {
            string result;
            try
            {
                result = JsonConvert.DeserializeObject<JsonMessage>(input).Message;
                if (result.ToLower().Contains("not authenticated by the service"))
                    result = "Invalid credentials";
            }
            catch (System.Exception)
            {
                result = "Unknown REST error: " + input;
            }
            return result;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Accepts a server certificate only when the platform's own checks report no policy
        /// errors, so a self-signed or name-mismatched certificate makes the request fail.
        /// </summary>
        private static bool ValidateServerCertificate(
                                                        object sender,
                                                        X509Certificate certificate,
                                                        X509Chain chain,
                                                        SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
