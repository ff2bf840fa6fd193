/*
 * Turns a device request into one HTTP exchange and hands back its body or a "FAIL : ..." reason.
 * Each HTTP_GET_CGI value names one step of a device job, and GetHttpProtocol maps it to a path
 * under the device's web root. HttpDeviceInfo2 builds a JSON request with Digest credentials and
 * an optional ISESSIONID cookie, runs it through HttpInterfaceRun and passes the outcome to the
 * one static callback; HttpDeviceInfo does the same on a new background thread. FirmwareUpdate and
 * the flows in MainWindow call HttpInterfaceRun directly, with an HttpSenderModel they fill
 * themselves, and read the result at once.
 */
using DeviceManager.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceManager.Interface
{
    /// <summary>
    /// HttpInterfaceRun passes the member name to HttpMethod, so each name must be the exact HTTP
    /// method: GET becomes "GET".
    /// </summary>
    public enum HTTP_TYPE
    {
        GET,
        POST,
        PUT,
    }

    /// <summary>
    /// NON sends any body without a content type, JSON labels it application/json, and MULTIPART
    /// wraps the buffer as one file part of a form.
    /// </summary>
    public enum HTTP_CONTYPE
    {
        NON,
        JSON,
        MULTIPART,
    }

    /// <summary>
    /// NO sets no credentials; DIGEST puts them on the handler, which answers the server's
    /// challenge; BASIC also sends the Authorization header with the first request.
    /// </summary>
    public enum HTTP_AUTH
    {
        NO,
        BASIC,
        DIGEST,
    }

    /// <summary>
    /// The names carry meaning beyond GetHttpProtocol: MainWindow treats any name containing
    /// "LOGIN" as a login whose answer must carry a session, and any name ending in "_FORSET" as
    /// part of a set job, so renaming a member changes the flow.
    /// </summary>
    public enum HTTP_GET_CGI
    {
        // camera / NVR web API (requested under /cgi-bin/)
        GET_CAPABILITY,
        GET_CAPABILITY_Multi,
        SET_SETUP_STEP1_LOGIN,
        SET_SETUP_STEP2_GETSETUP,
        SET_SETUP_STEP2_GETAUDIO,
        SET_SETUP_STEP3_SETSETUP,
        SET_SETUP_STEP3_SETAUDIO,
        SET_NETWORK_INFO_STEP1_LOGIN,
        SET_NETWORK_INFO_STEP1_LOGIN_FORSET,
        SET_NETWORK_INFO_STEP2_GET,
        SET_NETWORK_INFO_STEP2_GET_FORSET,
        SET_NETWORK_INFO_STEP3_SET,
        SET_MOSTIONSENSOR_STEP1_LOGIN,
        SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET,
        SET_MOSTIONSENSOR_STEP2_GET,
        SET_MOSTIONSENSOR_STEP2_GET_FORSET,
        SET_MOSTIONSENSOR_STEP3_SET,
        SET_TIMESYNC_STEP1_LOGIN,
        SET_TIMESYNC_STEP1_LOGIN_FORSET,
        SET_TIMESYNC_STEP2_GET,
        SET_TIMESYNC_STEP2_GET_FORSET,
        SET_TIMESYNC_STEP3_SET,
        SET_NETWORK_STEP1_LOGIN,
        SET_NETWORK_STEP1_LOGIN_FORSET,
        SET_NETWORK_UPNP_STEP2_GET,
        SET_NETWORK_UPNP_STEP2_GET_FORSET,
        SET_NETWORK_UPNP_STEP3_SET,
        SET_NETWORK_DDNS_STEP2_GET,
        SET_NETWORK_DDNS_STEP2_GET_FORSET,
        SET_NETWORK_DDNS_STEP3_SET,
        SET_NETWORK_HTTPS_STEP2_GET,
        SET_NETWORK_HTTPS_STEP2_GET_FORSET,
        SET_NETWORK_HTTPS_STEP3_SET,
        SET_SYSTEM_GETSYSTEMDATA_STEP1_LOGIN,
        SET_SYSTEM_GETSYSTEMDATA_STEP2_GET,
        SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN,
        SET_SYSTEM_SETSYSTEMDATA_STEP2_UPLOAD,
        SET_CAMERA_REBOOTING,
        SET_CAMERA_REBOOTING_Multi,
        SET_CAMERA_FACTORYDEFAOUT,
        SET_CAMERA_FACTORYDEFAOUT_Multi,
        SET_PASSWORD_CAMERA_SET,
        SET_PASSWORD_DVR_SET,
        SET_NVR_USER_MANAGEMENT_LOGIN,
        SET_NVR_USER_MANAGEMENT_GET,
        SET_NVR_USER_MANAGEMENT_SET,
        SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN,
        SET_NVR_SYSTEM_SETUP_REBOOT,
        SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN,
        SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT,
        SET_NVR_SYSTEMDB_EXPORT_LOGIN,
        SET_NVR_SYSTEMDB_EXPORT,
        SET_NVR_SYSTEMDB_IMPORT_LOGIN,
        SET_NVR_SYSTEMDB_IMPORT,
        SET_DVR_FIRMWARE_UPGRADE_LOGIN,
        SET_DVR_FIRMWARE_UPGRADE,
        SET_DVR_FIRMWARE_UPGRADE_PROGRESS,

        // camera web API requested from the device root
        SET_CAMERA_FIRMWAREUPDATE_RUN,
        SET_CAMERA_FIRMWAREUPDATE_CHECK,
        SET_CAMERA_WEBAPI_REBOOTING,
        SET_PASSWORD_FACTORY_DEFAULT_DEVICE,

        // AI box REST API
        SET_ADBOX_PASSWORD_CHECKPW,
        SET_ADBOX_PASSWORD_VALID,
        SET_ADBOX_PASSWORD_SET,
        SET_ADBOX_IPADDR,
        SET_ADBOX_PORT,
        SET_ADBOX_DATETIME_SETUPINFO,
        SET_ADBOX_DATETIME_TIME,
        SET_ADBOX_SYSTEMDB_EXPORT_REQUEST,
        SET_ADBOX_SYSTEMDB_IMPORT,
        SET_AIBOX_FIRMWAREUPDATE_READY,
        SET_AIBOX_FIRMWAREUPDATE_UPLOAD,
        SET_AIBOX_FIRMWAREUPDATE_RUN,
        SET_AIBOX_FIRMWAREUPDATE_PROGRESS,
        SET_AIBOX_SETUP_REBOOT,
        SET_AIBOX_SETUP_FACTORIDEFAULT,

        // AI bridge REST API
        SET_AIBRIDGE_PASSWORD_CHECKPW,
        SET_AIBRIDGE_PASSWORD_VALID,
        SET_AIBRIDGE_PASSWORD_SET,
        SET_AIBRIDGE_PASSWORD_INIT_SET,
        SET_AIBRIDGE_DATETIME_SETUPINFO,
        SET_AIBRIDGE_DATETIME_TIME,
        SET_AIBRIDGE_SYSTEMDB_EXPORT_REQUEST,
        SET_AIBRIDGE_SYSTEMDB_IMPORT,
        SET_AIBRIDGE_FIRMWAREUPDATE_READY,
        SET_AIBRIDGE_FIRMWAREUPDATE_UPLOAD,
        SET_AIBRIDGE_FIRMWAREUPDATE_RUN,
        SET_AIBRIDGE_FIRMWAREUPDATE_PROGRESS,
        SET_AIBRIDGE_SETUP_REBOOT,
        SET_AIBRIDGE_SETUP_FACTORIDEFAULT,
    }

    /// <summary>
    /// HTTP layer between the views and the devices.
    /// </summary>
    public class HttpConnector
    {
        /// <summary>The answer of HttpDeviceInfo/HttpDeviceInfo2: request type, base URL, success, body.</summary>
        public delegate void HttpResultCallback(HTTP_GET_CGI type, string strBaseUrl, bool bSuccess, string strBody);
        /// <summary>
        /// A single static delegate serves every device and job; when it is null, answers from
        /// HttpDeviceInfo/HttpDeviceInfo2 are dropped. It runs on whatever thread sent the request,
        /// which for HttpDeviceInfo is a background thread.
        /// </summary>
        public static HttpResultCallback s_HttpResultCallback;

        /// <summary>
        /// In milliseconds; used whenever the sender's nTimeOutTime is zero or negative.
        /// </summary>
        const int DEFAULT_TIMEOUT = 10000;

        /// <summary>
        /// Returns a path with no leading base URL. HttpDeviceInfo2 prefixes it with
        /// "{base}/cgi-bin/", so SET_TIMESYNC_STEP2_GET with base B becomes
        /// B/cgi-bin/api/system/datetime.
        /// </summary>
        public static string GetHttpProtocol(HTTP_GET_CGI type)
        {
            switch (type)
            {
                case HTTP_GET_CGI.GET_CAPABILITY:
                case HTTP_GET_CGI.GET_CAPABILITY_Multi: return "api/capability";
                case HTTP_GET_CGI.SET_SETUP_STEP2_GETSETUP:
                case HTTP_GET_CGI.SET_SETUP_STEP3_SETSETUP: return "api/video/stream";
                case HTTP_GET_CGI.SET_SETUP_STEP2_GETAUDIO:
                case HTTP_GET_CGI.SET_SETUP_STEP3_SETAUDIO: return "api/audio";
                case HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET:
                case HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET_FORSET:
                case HTTP_GET_CGI.SET_NETWORK_INFO_STEP3_SET: return "api/network/info";
                case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP2_GET:
                case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP2_GET_FORSET:
                case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP3_SET: return "api/event/motion";
                case HTTP_GET_CGI.SET_TIMESYNC_STEP2_GET:
                case HTTP_GET_CGI.SET_TIMESYNC_STEP2_GET_FORSET:
                case HTTP_GET_CGI.SET_TIMESYNC_STEP3_SET: return "api/system/datetime";
                case HTTP_GET_CGI.SET_NETWORK_UPNP_STEP2_GET:
                case HTTP_GET_CGI.SET_NETWORK_UPNP_STEP2_GET_FORSET:
                case HTTP_GET_CGI.SET_NETWORK_UPNP_STEP3_SET: return "api/network/upnp";
                case HTTP_GET_CGI.SET_NETWORK_DDNS_STEP2_GET:
                case HTTP_GET_CGI.SET_NETWORK_DDNS_STEP2_GET_FORSET:
                case HTTP_GET_CGI.SET_NETWORK_DDNS_STEP3_SET: return "api/network/ddns";
                case HTTP_GET_CGI.SET_NETWORK_HTTPS_STEP2_GET:
                case HTTP_GET_CGI.SET_NETWORK_HTTPS_STEP2_GET_FORSET:
                case HTTP_GET_CGI.SET_NETWORK_HTTPS_STEP3_SET: return "api/network/https";
                case HTTP_GET_CGI.SET_SYSTEM_GETSYSTEMDATA_STEP2_GET:
                case HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP2_UPLOAD:
                case HTTP_GET_CGI.SET_NVR_SYSTEMDB_EXPORT:
                case HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT: return "api/system/db";
                case HTTP_GET_CGI.SET_CAMERA_REBOOTING:
                case HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi: return "admin/reboot.cgi";
                case HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT:
                case HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi: return "admin/factorydefault.cgi";
                case HTTP_GET_CGI.SET_PASSWORD_CAMERA_SET: return "admin/user.cgi?action=set";
                case HTTP_GET_CGI.SET_PASSWORD_DVR_SET: return "admin/passwd.cgi?action=set";
                case HTTP_GET_CGI.SET_NVR_USER_MANAGEMENT_GET:
                case HTTP_GET_CGI.SET_NVR_USER_MANAGEMENT_SET: return "api/user/manage";
                case HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT: return "api/system/reboot";
                case HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT: return "api/system/factorydefault";
                case HTTP_GET_CGI.SET_DVR_FIRMWARE_UPGRADE: return "api/firmware/update";
                case HTTP_GET_CGI.SET_DVR_FIRMWARE_UPGRADE_PROGRESS: return "api/firmware/check";

                // These paths carry their own "cgi-bin/" and so belong after a bare device root;
                // joined by HttpDeviceInfo2 they would gain a second cgi-bin segment.
                case HTTP_GET_CGI.SET_CAMERA_FIRMWAREUPDATE_RUN: return "cgi-bin/api/firmware/update";
                case HTTP_GET_CGI.SET_CAMERA_FIRMWAREUPDATE_CHECK: return "cgi-bin/api/firmware/check";
                case HTTP_GET_CGI.SET_CAMERA_WEBAPI_REBOOTING: return "cgi-bin/api/system/reboot";
                case HTTP_GET_CGI.SET_PASSWORD_FACTORY_DEFAULT_DEVICE: return "/cgi-bin/api/user/initpasswd";

                case HTTP_GET_CGI.SET_ADBOX_PASSWORD_CHECKPW: return "api/aibox/user/checkpw";
                case HTTP_GET_CGI.SET_ADBOX_PASSWORD_VALID: return "api/aibox/user/valid";
                case HTTP_GET_CGI.SET_ADBOX_PASSWORD_SET: return "api/aibox/user";
                case HTTP_GET_CGI.SET_ADBOX_IPADDR: return "api/aibox/network/ipaddr";
                case HTTP_GET_CGI.SET_ADBOX_PORT: return "api/aibox/network/port";
                case HTTP_GET_CGI.SET_ADBOX_DATETIME_SETUPINFO: return "api/aibox/datetime/setupinfo";
                case HTTP_GET_CGI.SET_ADBOX_DATETIME_TIME: return "api/aibox/datetime/time";
                case HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_EXPORT_REQUEST: return "api/aibox/systemdb/export";
                case HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_IMPORT: return "api/aibox/systemdb/import";
                case HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_READY: return "api/aibox/firmware/ready";
                case HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_UPLOAD: return "api/aibox/firmware/upload";
                case HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_RUN: return "api/aibox/firmware/run";
                case HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_PROGRESS: return "api/aibox/firmware/progress";
                case HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT: return "api/aibox/system/reboot";
                case HTTP_GET_CGI.SET_AIBOX_SETUP_FACTORIDEFAULT: return "api/aibox/system/factorydefault";

                case HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_CHECKPW: return "api/aibridge/user/checkpw";
                case HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_VALID: return "api/aibridge/user/valid";
                case HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_SET: return "api/aibridge/user";
                case HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_INIT_SET: return "api/aibridge/user/init";
                case HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_SETUPINFO: return "api/aibridge/datetime/setupinfo";
                case HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_TIME: return "api/aibridge/datetime/time";
                case HTTP_GET_CGI.SET_AIBRIDGE_SYSTEMDB_EXPORT_REQUEST: return "api/aibridge/systemdb/export";
                case HTTP_GET_CGI.SET_AIBRIDGE_SYSTEMDB_IMPORT: return "api/aibridge/systemdb/import";
                case HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_READY: return "api/aibridge/firmware/ready";
                case HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_UPLOAD: return "api/aibridge/firmware/upload";
                case HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_RUN: return "api/aibridge/firmware/run";
                case HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_PROGRESS: return "api/aibridge/firmware/progress";
                case HTTP_GET_CGI.SET_AIBRIDGE_SETUP_REBOOT: return "api/aibridge/system/reboot";
                case HTTP_GET_CGI.SET_AIBRIDGE_SETUP_FACTORIDEFAULT: return "api/aibridge/system/factorydefault";

                // This also catches any member not listed above, so a new step without its own
                // case is sent to the login path.
                default: return "api/login"; // every *_LOGIN step
            }
        }

        /// <summary>
        /// Text form of the byte overload, used where the answer is JSON or a reason message; every
        /// path of the byte overload sets byResult, so the decode always has bytes to work on.
        /// </summary>
        internal static bool HttpInterfaceRun(HttpSenderModel sender, ref string strResult)
        {
            byte[] byResult = null;
            bool bRet = HttpInterfaceRun(sender, ref byResult);
            // A failure reason is UTF-8 text too, so strResult is readable whether bRet is true or
            // false.
            strResult = Encoding.UTF8.GetString(byResult);
            return bRet;
        }

        /// <summary>One request. True and the body on a 2xx answer, else false and the reason (as UTF-8) in byResult.</summary>
        internal static bool HttpInterfaceRun(HttpSenderModel sender, ref byte[] byResult)
        {
            // A fresh handler per call, so credentials and settings never carry over between
            // devices or requests; it is disposed in the finally block.
            HttpClientHandler handler = new HttpClientHandler();
            // With the handler's cookie store off, the Cookie header added below is sent exactly
            // as the caller built it.
            handler.UseCookies = false;
            // The certificate is accepted only when the platform reports no SSL policy errors; any
            // error makes SendAsync throw, and the catch turns that into a FAIL reason.
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => errors == SslPolicyErrors.None;
            // The handler uses these credentials when a server answers with an authentication
            // challenge, which is how DIGEST works here.
            if (sender.httpAuth != HTTP_AUTH.NO)
            {
                handler.Credentials = new NetworkCredential(sender.strID, sender.strPasswd);
            }

            try
            {
                using (HttpClient client = new HttpClient(handler))
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(sender.httpType.ToString()), sender.strUri))
                {
                    // For example nTimeOutTime 0 gives 10 seconds, while FirmwareUpdate's 120000
                    // gives two minutes; when the timeout passes, the send is cancelled and
                    // reported as "timed out".
                    client.Timeout = TimeSpan.FromMilliseconds(sender.nTimeOutTime > 0 ? sender.nTimeOutTime : DEFAULT_TIMEOUT);

                    // Sends the credentials with the first request, without waiting for a 401
                    // challenge, as "Basic " plus Base64 of "id:password".
                    if (sender.httpAuth == HTTP_AUTH.BASIC)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(sender.strID + ":" + sender.strPasswd)));
                    }

                    // FormDataTable must hold the keys "name" and "filename"; if either is
                    // missing, the lookup throws and the catch returns its message. A null buffer
                    // is sent as an empty file part.
                    if (sender.httpConType == HTTP_CONTYPE.MULTIPART)
                    {
                        MultipartFormDataContent form = new MultipartFormDataContent();
                        form.Add(new ByteArrayContent(sender.bySendBuffer ?? new byte[0]), sender.FormDataTable["name"], sender.FormDataTable["filename"]);
                        request.Content = form;
                    }
                    else if (sender.bySendBuffer != null)
                    {
                        // Without a buffer, as in a GET, the request has no content at all and the
                        // JSON content type is not set.
                        request.Content = new ByteArrayContent(sender.bySendBuffer);
                        if (sender.httpConType == HTTP_CONTYPE.JSON)
                        {
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        }
                    }

                    // Header names that the request headers refuse, such as Content-Range, are
                    // retried on the content headers; with no content they are dropped without any
                    // error.
                    if (sender.HeaderTable != null)
                    {
                        foreach (KeyValuePair<string, string> header in sender.HeaderTable)
                        {
                            if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                            {
                                request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value); // Content-Range
                            }
                        }
                    }

                    // The session comes from an earlier login answer, already in the
                    // "ISESSIONID=..." form.
                    if (!string.IsNullOrEmpty(sender.strCookie))
                    {
                        request.Headers.TryAddWithoutValidation("Cookie", sender.strCookie);
                    }

                    // off the caller's thread, so that a call from the UI thread does not wait on itself
                    using (HttpResponseMessage response = Task.Run(() => client.SendAsync(request)).GetAwaiter().GetResult())
                    {
                        // Any non-2xx status ends here with, for example, "FAIL : HTTP 401
                        // Unauthorized"; the body of that answer is not read.
                        if (!response.IsSuccessStatusCode)
                        {
                            byResult = Encoding.UTF8.GetBytes(string.Format("FAIL : HTTP {0} {1}", (int)response.StatusCode, response.ReasonPhrase));
                            return false;
                        }
                        // The body is kept as raw bytes, so binary downloads such as a system DB
                        // pass through unchanged.
                        byResult = Task.Run(() => response.Content.ReadAsByteArrayAsync()).GetAwaiter().GetResult();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network and TLS failures arrive wrapped in outer exceptions; the innermost one
                // usually carries the most specific message.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                // A client timeout surfaces as a cancellation, which would otherwise give a vague
                // message, so it is reported as "FAIL : timed out".
                string strReason = ex is OperationCanceledException ? "timed out" : ex.Message;
                byResult = Encoding.UTF8.GetBytes(string.Format("FAIL : {0}", strReason));
                return false;
            }
            finally
            {
                handler.Dispose();
            }
        }

        /// <summary>Multipart upload of a firmware file; returns the answer's body or the reason it failed.</summary>
        public static string FirmwareUpdate(string strUri, string strID, string strPasswd, bool bSendCookie, byte[] byFile, string strFileName, string strCookie, HTTP_AUTH httpAuth)
        {
            // Returns the answer body on success and the FAIL reason otherwise; a caller can tell
            // them apart only by parsing the text.
            string strResult = "";
            // The form field is always "file0", so a device that echoes the field name
            // (DvrFirmwareUpgrade reads "file0") sees the same key; strCookie is sent only when
            // bSendCookie is true.
            HttpInterfaceRun(new HttpSenderModel
            {
                strUri = strUri,
                strID = strID,
                strPasswd = strPasswd,
                httpType = HTTP_TYPE.POST,
                bySendBuffer = byFile,
                FormDataTable = new Dictionary<string, string> { { "name", "file0" }, { "filename", strFileName } },
                httpConType = HTTP_CONTYPE.MULTIPART,
                httpAuth = httpAuth,
                strCookie = bSendCookie ? strCookie : null,
                nTimeOutTime = 120000
            }, ref strResult);
            return strResult;
        }

        /// <summary>Sends a web API / CGI request on a thread of its own; the answer goes to s_HttpResultCallback.</summary>
        public static void HttpDeviceInfo(HTTP_GET_CGI type, string strBaseUrl, string strQuery, string strID, string strPasswd, HTTP_TYPE httpType, string strBody, string strSessionID)
        {
            // The thread runs HttpDeviceInfo2, so the callback runs on this new thread rather than
            // the caller's; answers from several requests can arrive in any order.
            Thread thread = new Thread(() => HttpDeviceInfo2(type, strBaseUrl, strQuery, strID, strPasswd, httpType, strBody, strSessionID));
            // A background thread does not keep the process alive, so requests still in progress
            // are abandoned when the application exits.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Sends a web API / CGI request and hands the answer to s_HttpResultCallback before it returns.</summary>
        public static void HttpDeviceInfo2(HTTP_GET_CGI type, string strBaseUrl, string strQuery, string strID, string strPasswd, HTTP_TYPE httpType, string strBody, string strSessionID)
        {
            string strResult = "";
            // The request always uses Digest credentials, a JSON content type and the default
            // 10-second timeout; an empty strBody sends no content and an empty strSessionID sends
            // no cookie.
            bool bRet = HttpInterfaceRun(new HttpSenderModel
            {
                type = type,
                strUri = string.Format("{0}/cgi-bin/{1}{2}", strBaseUrl, GetHttpProtocol(type), strQuery),
                strID = strID,
                strPasswd = strPasswd,
                httpType = httpType,
                bySendBuffer = string.IsNullOrEmpty(strBody) ? null : Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = string.IsNullOrEmpty(strSessionID) ? null : string.Format("ISESSIONID={0}", strSessionID)
            }, ref strResult);

            // The original base URL is handed back unchanged so the receiver can find the device
            // by host and port.
            s_HttpResultCallback?.Invoke(type, strBaseUrl, bRet, strResult);
        }
    }
}
