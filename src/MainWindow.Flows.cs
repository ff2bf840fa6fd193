/*
 * Routes each answer from HttpConnector's callback to the device it came from and moves that
 * device's job forward. Camera and NVR CGI answers are read as key=value lines; web API answers
 * must report success, and for a login must also carry a session, before anything else happens. A
 * login stores its ISESSIONID and sends the next request or requests; a get stores the returned
 * settings on the device and hands them to a view, either to fill its controls or, for a "_FORSET"
 * step, to build a set; a set reports "Complete". Failures go through ReportStatus to the view
 * that started the job. The network set job sends three requests and gathers their three results
 * in m_networkSetResults before it reports once. System DB transfers and NVR/DVR firmware upgrades
 * run their remaining requests one after another on the thread that delivered the login answer.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using static DeviceManager.Interface.HTTP_GET_CGI;

namespace DeviceManager
{
    /// <summary>
    /// Carries on the jobs that the views start with HttpConnector.HttpDeviceInfo/HttpDeviceInfo2:
    /// stores what each answer carries in the device, sends the next step and calls the view back.
    /// </summary>
    public partial class MainWindow
    {
        // NetworkSettingView sets UPnP, DDNS and HTTPS: the answers of the three sets, per device
        readonly Dictionary<LIST_DEVICEINFO, List<string>> m_networkSetResults = new Dictionary<LIST_DEVICEINFO, List<string>>();

        /// <summary>
        /// Runs on the thread that made the request, which for HttpDeviceInfo is a background
        /// thread, so UI work in this file is posted through the Dispatcher.
        /// </summary>
        void HttpResultCallBack(HTTP_GET_CGI type, string strBaseUrl, bool bSuccess, string strBody)
        {
            // Throws when strBaseUrl is not an absolute URI; without an explicit port, Uri gives
            // the scheme's default, such as 80 for http.
            Uri uri = new Uri(strBaseUrl);
            LIST_DEVICEINFO deviceInfo;
            lock (m_deviceList)
            {
                // Host and port together tell apart devices behind the same address, for example
                // several forwarded ports on one router.
                deviceInfo = m_deviceList.FirstOrDefault(x => x.IPADDR == uri.Host && x.HTTPPort == uri.Port);
            }
            // When no entry matches both host and port, a lookup by host alone is tried before the
            // answer is given up as unknown.
            deviceInfo = deviceInfo ?? GetDeviceInfo(uri.Host);
            if (deviceInfo == null)
            {
                LogView(LOGLEVEL.ERROR, type.ToString(), uri.Host, "The answering device is not in the list.");
                return;
            }

            switch (type)
            {
                // These answers are key=value text, not JSON, so they bypass the web API check
                // below.
                case SET_CAMERA_REBOOTING_Multi:
                case SET_CAMERA_FACTORYDEFAOUT_Multi:
                case SET_PASSWORD_CAMERA_SET:
                case SET_PASSWORD_DVR_SET:
                    CgiAnswer(type, deviceInfo, bSuccess, strBody);
                    return;
                // On failure an empty JObject is stored rather than null, so code that reads the
                // capability never meets null; only the single-device request also refreshes the
                // setup controls.
                case GET_CAPABILITY:
                case GET_CAPABILITY_Multi:
                    deviceInfo.bCheckConnection = bSuccess;
                    deviceInfo.jsonFroemCgiSetupInfo = (bSuccess ? TryParse(strBody) : null) ?? new JObject();
                    m_deviceSetupView.SettingInfo(deviceInfo);
                    if (type == GET_CAPABILITY)
                        m_deviceSetupView.UpdateSetupControl(deviceInfo);
                    if (!bSuccess)
                        LogView(LOGLEVEL.ERROR, type.ToString(), deviceInfo.IPADDR, strBody);
                    return;
            }

            // A null answer has already been logged and reported by WebApiAnswer, so there is
            // nothing more to do.
            JObject answer = WebApiAnswer(type, deviceInfo, bSuccess, strBody);
            if (answer == null)
                return;
            // May be null when the answer has no "data" object; for a login, WebApiAnswer has
            // already required data.login.ISESSIONID.
            JObject data = answer["data"] as JObject;

            switch (type)
            {
                // logins: keep the session and send the next step
                case SET_NETWORK_INFO_STEP1_LOGIN: NextStep(deviceInfo, strBaseUrl, data, SET_NETWORK_INFO_STEP2_GET); break;
                case SET_NETWORK_INFO_STEP1_LOGIN_FORSET: NextStep(deviceInfo, strBaseUrl, data, SET_NETWORK_INFO_STEP2_GET_FORSET); break;
                case SET_MOSTIONSENSOR_STEP1_LOGIN: NextStep(deviceInfo, strBaseUrl, data, SET_MOSTIONSENSOR_STEP2_GET); break;
                case SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET: NextStep(deviceInfo, strBaseUrl, data, SET_MOSTIONSENSOR_STEP2_GET_FORSET); break;
                case SET_TIMESYNC_STEP1_LOGIN: NextStep(deviceInfo, strBaseUrl, data, SET_TIMESYNC_STEP2_GET); break;
                case SET_TIMESYNC_STEP1_LOGIN_FORSET: NextStep(deviceInfo, strBaseUrl, data, SET_TIMESYNC_STEP2_GET_FORSET); break;
                // The three gets go out at once on the same session, and their answers can arrive
                // in any order.
                case SET_NETWORK_STEP1_LOGIN:
                    NextStep(deviceInfo, strBaseUrl, data, SET_NETWORK_UPNP_STEP2_GET, SET_NETWORK_DDNS_STEP2_GET, SET_NETWORK_HTTPS_STEP2_GET);
                    break;
                case SET_NETWORK_STEP1_LOGIN_FORSET:
                    // The result list must exist before the gets go out, because a failing get
                    // also reports into NetworkSetDone, and a fresh list drops any leftovers from
                    // an earlier job on this device.
                    lock (m_networkSetResults)
                    {
                        m_networkSetResults[deviceInfo] = new List<string>();
                    }
                    NextStep(deviceInfo, strBaseUrl, data, SET_NETWORK_UPNP_STEP2_GET_FORSET, SET_NETWORK_DDNS_STEP2_GET_FORSET, SET_NETWORK_HTTPS_STEP2_GET_FORSET);
                    break;
                case SET_SETUP_STEP1_LOGIN: NextStep(deviceInfo, strBaseUrl, data, SET_SETUP_STEP2_GETSETUP); break;
                case SET_NVR_USER_MANAGEMENT_LOGIN: NextStep(deviceInfo, strBaseUrl, data, SET_NVR_USER_MANAGEMENT_GET); break;
                case SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN: NextStep(deviceInfo, strBaseUrl, data, SET_NVR_SYSTEM_SETUP_REBOOT); break;
                case SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN: NextStep(deviceInfo, strBaseUrl, data, SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT); break;
                // Both logins of a download share one path; the login type chooses the download
                // request, and the transfer blocks this thread until it ends.
                case SET_SYSTEM_GETSYSTEMDATA_STEP1_LOGIN:
                case SET_NVR_SYSTEMDB_EXPORT_LOGIN:
                    KeepSession(deviceInfo, data);
                    SystemDataDownload(type == SET_NVR_SYSTEMDB_EXPORT_LOGIN ? SET_NVR_SYSTEMDB_EXPORT : SET_SYSTEM_GETSYSTEMDATA_STEP2_GET, deviceInfo, strBaseUrl);
                    break;
                case SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN:
                case SET_NVR_SYSTEMDB_IMPORT_LOGIN:
                    KeepSession(deviceInfo, data);
                    SystemDataUpload(type == SET_NVR_SYSTEMDB_IMPORT_LOGIN ? SET_NVR_SYSTEMDB_IMPORT : SET_SYSTEM_SETSYSTEMDATA_STEP2_UPLOAD, deviceInfo, strBaseUrl);
                    break;
                case SET_DVR_FIRMWARE_UPGRADE_LOGIN:
                    KeepSession(deviceInfo, data);
                    DvrFirmwareUpgrade(deviceInfo, strBaseUrl);
                    break;

                // gets: store the settings, then fill the view or set them
                case SET_NETWORK_INFO_STEP2_GET:
                    // The JSON is stored on the device before the view is called, because the view
                    // reads it from the device.
                    deviceInfo.json_DeviceFromWebNetwork = data;
                    m_ipSettingView.SetControl(deviceInfo);
                    break;
                case SET_NETWORK_INFO_STEP2_GET_FORSET:
                    deviceInfo.json_DeviceFromWebNetwork = data;
                    m_ipSettingView.DeviceSetup(deviceInfo);
                    break;
                case SET_MOSTIONSENSOR_STEP2_GET:
                    deviceInfo.json_DeviceFromWebMotionSensor = data;
                    m_motionSensorView.SetControl(deviceInfo);
                    break;
                case SET_MOSTIONSENSOR_STEP2_GET_FORSET:
                    deviceInfo.json_DeviceFromWebMotionSensor = data;
                    m_motionSensorView.DeviceSetup(deviceInfo);
                    break;
                case SET_TIMESYNC_STEP2_GET:
                    deviceInfo.json_DeviceFromWebTimeSync = data;
                    m_timeSettingView.SetControl(deviceInfo);
                    break;
                case SET_TIMESYNC_STEP2_GET_FORSET:
                    deviceInfo.json_DeviceFromWebTimeSync = data;
                    m_timeSettingView.DeviceSetup(deviceInfo);
                    break;
                case SET_NETWORK_UPNP_STEP2_GET:
                case SET_NETWORK_UPNP_STEP2_GET_FORSET:
                    deviceInfo.json_DeviceFromWeb_UPNP = data;
                    NetworkSettingGot(type, deviceInfo);
                    break;
                case SET_NETWORK_DDNS_STEP2_GET:
                case SET_NETWORK_DDNS_STEP2_GET_FORSET:
                    deviceInfo.json_DeviceFromWeb_DDNS = data;
                    NetworkSettingGot(type, deviceInfo);
                    break;
                case SET_NETWORK_HTTPS_STEP2_GET:
                case SET_NETWORK_HTTPS_STEP2_GET_FORSET:
                    deviceInfo.json_DeviceFromWeb_HTTPS = data;
                    NetworkSettingGot(type, deviceInfo);
                    break;
                case SET_SETUP_STEP2_GETSETUP:
                    // Stream settings come first, then audio is fetched on the same session,
                    // because null login data keeps the stored ISESSIONID; the view gets the
                    // device only once both are stored.
                    deviceInfo.json_DeviceFromWebSetupData = data;
                    NextStep(deviceInfo, strBaseUrl, null, SET_SETUP_STEP2_GETAUDIO);
                    break;
                case SET_SETUP_STEP2_GETAUDIO:
                    deviceInfo.json_DeviceFromWebAudioData = data;
                    m_deviceSetupView.DeviceSetup(deviceInfo);
                    break;
                case SET_NVR_USER_MANAGEMENT_GET:
                    // Expects data.manage to be the user object that ShowUserList reads.
                    ShowUserList((JObject)data["manage"]);
                    break;

                // sets: the job is done
                case SET_SETUP_STEP3_SETSETUP:
                    // A stream set is followed by the audio set, so the setup job reports
                    // "Complete" only after SET_SETUP_STEP3_SETAUDIO.
                    m_deviceSetupView.SetDeviceAudio(deviceInfo);
                    break;
                case SET_NETWORK_INFO_STEP3_SET:
                case SET_MOSTIONSENSOR_STEP3_SET:
                case SET_TIMESYNC_STEP3_SET:
                case SET_SETUP_STEP3_SETAUDIO:
                case SET_NVR_SYSTEM_SETUP_REBOOT:
                case SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT:
                    ReportStatus(type, deviceInfo, "Complete");
                    break;
                case SET_NETWORK_UPNP_STEP3_SET:
                case SET_NETWORK_DDNS_STEP3_SET:
                case SET_NETWORK_HTTPS_STEP3_SET:
                    // Each of the three sets adds one result; the view hears from NetworkSetDone
                    // once all three are in.
                    NetworkSetDone(deviceInfo, "Complete");
                    break;
                case SET_NVR_USER_MANAGEMENT_SET:
                    LogView(LOGLEVEL.INFO, type.ToString(), deviceInfo.IPADDR, "User settings applied.");
                    break;
            }
        }

        /// <summary>A camera/NVR CGI answer: key=value lines into mDeviceInfo (none when the request failed).</summary>
        void CgiAnswer(HTTP_GET_CGI type, LIST_DEVICEINFO deviceInfo, bool bSuccess, string strBody)
        {
            // Cleared first so that keys from an earlier answer do not mix with this one; after a
            // failed request the dictionary stays empty.
            deviceInfo.mDeviceInfo.Clear();
            if (bSuccess)
            {
                // CRLF leaves empty pieces between the two separators; the at > 0 test skips them,
                // along with lines that have no key. For example
                // "return_code=0x0\r\nreturn_message=OK" gives return_code "0x0" and
                // return_message "OK".
                foreach (string line in strBody.Split('\r', '\n'))
                {
                    int at = line.IndexOf('=');
                    if (at > 0)
                        deviceInfo.mDeviceInfo[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
            else
            {
                LogView(LOGLEVEL.ERROR, type.ToString(), deviceInfo.IPADDR, strBody);
            }

            // Reboot and factory-default answers only update their views; the return_code check
            // below applies only to password changes.
            if (type == SET_CAMERA_REBOOTING_Multi)
            {
                m_rebootingView.SettingInfo(deviceInfo);
                m_systemSetupView.SettingInfo(type, deviceInfo);
                return;
            }
            if (type == SET_CAMERA_FACTORYDEFAOUT_Multi)
            {
                m_factoryResetView.SettingInfo(deviceInfo);
                m_systemSetupView.SettingInfo(type, deviceInfo);
                return;
            }

            // password change
            string strCode, strMessage;
            deviceInfo.mDeviceInfo.TryGetValue("return_code", out strCode);
            deviceInfo.mDeviceInfo.TryGetValue("return_message", out strMessage);
            // Base 16 accepts a "0x" prefix, so "0x0" and "0" both count as success, while "1" is
            // read as a failure.
            if (strCode != null && Convert.ToInt32(strCode, 16) == 0)
            {
                // On success the device record takes the new password that was tried, so later
                // requests log in with it.
                deviceInfo.ID = GetAccountID(deviceInfo);
                deviceInfo.strPasswd = deviceInfo.strTryChangePassword;
                m_passwordView.SendMessage(deviceInfo.IPADDR, "Complete", true);
            }
            else
            {
                // Without a return_code, the body is shown as it is, which after a failed request
                // is already a "FAIL : ..." reason.
                m_passwordView.SendMessage(deviceInfo.IPADDR, strCode == null ? strBody : string.Format("FAIL : {0}", strMessage), true);
            }
        }

        /// <summary>The JSON object of an answer, or null when the answer is not one.</summary>
        internal static JObject TryParse(string strBody)
        {
            // A body that does not parse as a JSON object, such as an empty string or HTML, gives
            // null instead of an exception.
            try
            {
                return JObject.Parse(strBody);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return null;
            }
        }

        /// <summary>A web API answer that says {"message":"Success","status":200} (with a session, for a login), or null when the job failed.</summary>
        JObject WebApiAnswer(HTTP_GET_CGI type, LIST_DEVICEINFO deviceInfo, bool bSuccess, string strBody)
        {
            // bSuccess false means the body is HttpConnector's FAIL reason, so it is not parsed.
            JObject answer = bSuccess ? TryParse(strBody) : null;
            // Whether a step is a login is decided by its enum name, so every member whose name
            // contains "LOGIN" must get a session back.
            bool bLogin = type.ToString().Contains("LOGIN");
            if (answer != null && (string)answer["message"] == "Success" && (int?)answer["status"] == 200
                && (!bLogin || answer["data"]?["login"]?["ISESSIONID"] != null))
                return answer;

            // Three cases: a failed request keeps its own reason, a body that is not JSON gets a
            // fixed message, and a rejected answer such as {"message":"Unauthorized","status":401}
            // gives "FAIL : Unauthorized (401)".
            string strFail = !bSuccess ? strBody
                : answer == null ? "FAIL : The json data received is invalid."
                : string.Format("FAIL : {0} ({1})", answer["message"], answer["status"]);
            LogView(LOGLEVEL.ERROR, type.ToString(), deviceInfo.IPADDR, bLogin ? "Login process failed. " + strFail : strFail);
            // Every failure also ends the job in the view that started it, through the step type.
            ReportStatus(type, deviceInfo, strFail);
            return null;
        }

        void KeepSession(LIST_DEVICEINFO deviceInfo, JObject data)
        {
            // Later requests send this value back as the ISESSIONID cookie; each new login for the
            // device replaces it.
            deviceInfo.strLoginISESSIONID = data["login"]["ISESSIONID"].ToString();
        }

        /// <summary>Keeps the session of a login answer (if any) and sends the next requests.</summary>
        void NextStep(LIST_DEVICEINFO deviceInfo, string strBaseUrl, JObject loginData, params HTTP_GET_CGI[] nextTypes)
        {
            // Null login data keeps the session stored on the device, which lets a chain such as
            // setup then audio continue after the login step.
            if (loginData != null)
                KeepSession(deviceInfo, loginData);
            foreach (HTTP_GET_CGI nextType in nextTypes)
            {
                // Reboot and factory default are sent as PUT, and every other follow-up step as
                // GET; all of them go with an empty query and body.
                HTTP_TYPE httpType = nextType == SET_NVR_SYSTEM_SETUP_REBOOT || nextType == SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT ? HTTP_TYPE.PUT : HTTP_TYPE.GET;
                HttpConnector.HttpDeviceInfo(nextType, strBaseUrl, "", GetAccountID(deviceInfo), GetAccountPass(deviceInfo), httpType, "", deviceInfo.strLoginISESSIONID);
            }
        }

        /// <summary>The end of a job that failed or was done: the status window of the view that started it.</summary>
        void ReportStatus(HTTP_GET_CGI type, LIST_DEVICEINFO deviceInfo, string strMessage)
        {
            // Steps not listed below have no view to report to, so their failures reach only the
            // log that WebApiAnswer writes.
            string strIP = deviceInfo.IPADDR;
            switch (type)
            {
                case SET_NETWORK_INFO_STEP1_LOGIN_FORSET:
                case SET_NETWORK_INFO_STEP2_GET_FORSET:
                case SET_NETWORK_INFO_STEP3_SET:
                    // The IP view shows its own success text in place of "Complete".
                    m_ipSettingView.SendMessage(strIP, strMessage == "Complete" ? "Port change successful" : strMessage, true);
                    break;
                case SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET:
                case SET_MOSTIONSENSOR_STEP2_GET_FORSET:
                case SET_MOSTIONSENSOR_STEP3_SET:
                    m_motionSensorView.SendMessage(strIP, strMessage, true);
                    break;
                case SET_TIMESYNC_STEP1_LOGIN_FORSET:
                case SET_TIMESYNC_STEP2_GET_FORSET:
                case SET_TIMESYNC_STEP3_SET:
                    m_timeSettingView.SendMessage(strIP, strMessage, true);
                    break;
                case SET_SETUP_STEP1_LOGIN:
                case SET_SETUP_STEP2_GETSETUP:
                case SET_SETUP_STEP2_GETAUDIO:
                case SET_SETUP_STEP3_SETSETUP:
                case SET_SETUP_STEP3_SETAUDIO:
                    m_deviceSetupView.SendMessage(strIP, strMessage, true);
                    break;
                case SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN:
                case SET_NVR_SYSTEMDB_IMPORT_LOGIN:
                    m_systemSetupView.SendMessage(strIP, strMessage, true);
                    break;
                case SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN:
                case SET_NVR_SYSTEM_SETUP_REBOOT:
                case SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN:
                case SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT:
                    // On success the system setup view is updated; otherwise it shows the failure.
                    if (strMessage == "Complete")
                        m_systemSetupView.SettingInfo(type, deviceInfo);
                    else
                        m_systemSetupView.SendMessage_FactoryD_Rebooting(strIP, strMessage, true);
                    // Posted to the UI thread, and both the rebooting and the factory-reset views
                    // get the message whichever job it was.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        m_rebootingView.SendMessage(strIP, strMessage, true);
                        m_factoryResetView.SendMessage(strIP, strMessage, true);
                    }));
                    break;
                case SET_NETWORK_STEP1_LOGIN_FORSET:
                    m_networkSettingView.SendMessage(strIP, strMessage, true);
                    break;
                case SET_NETWORK_UPNP_STEP2_GET_FORSET:
                case SET_NETWORK_DDNS_STEP2_GET_FORSET:
                case SET_NETWORK_HTTPS_STEP2_GET_FORSET:
                case SET_NETWORK_UPNP_STEP3_SET:
                case SET_NETWORK_DDNS_STEP3_SET:
                case SET_NETWORK_HTTPS_STEP3_SET:
                    // Failures of the network set job's gets and sets feed into its three-result
                    // count rather than going straight to the view.
                    NetworkSetDone(deviceInfo, strMessage);
                    break;
                case SET_DVR_FIRMWARE_UPGRADE_LOGIN:
                case SET_DVR_FIRMWARE_UPGRADE:
                case SET_DVR_FIRMWARE_UPGRADE_PROGRESS:
                    DvrFirmwareDone(strIP, strMessage);
                    break;
                case SET_SYSTEM_GETSYSTEMDATA_STEP1_LOGIN:
                case SET_NVR_SYSTEMDB_EXPORT_LOGIN:
                    // SystemDataDownload also reports its own failure under the GETSYSTEMDATA
                    // login type, so every download failure ends in this message box on the UI
                    // thread.
                    Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(string.Format("SystemDB Down Fail! {0}", strMessage))));
                    break;
            }
        }

        void NetworkSettingGot(HTTP_GET_CGI type, LIST_DEVICEINFO deviceInfo)
        {
            // The "_FORSET" suffix marks a get made for a set job, so the view builds the set;
            // otherwise it only fills its controls.
            if (type.ToString().EndsWith("_FORSET"))
                m_networkSettingView.DeviceSetup(type, deviceInfo);
            else
                m_networkSettingView.SetControl(type, deviceInfo);
        }

        /// <summary>
        /// Collects the three results of one network set job and reports once. With no list for the
        /// device, the job was not started by SET_NETWORK_STEP1_LOGIN_FORSET or has already been
        /// reported, and the result is ignored.
        /// </summary>
        void NetworkSetDone(LIST_DEVICEINFO deviceInfo, string strResult)
        {
            List<string> results;
            lock (m_networkSetResults)
            {
                if (!m_networkSetResults.TryGetValue(deviceInfo, out results))
                    return;
                results.Add(strResult);
                // Shows the first result that is not "Complete", so ["Complete", "FAIL : timed
                // out", "Complete"] shows "FAIL : timed out"; the entry is removed, so late
                // answers are ignored.
                if (results.Count < 3)
                    return;
                m_networkSetResults.Remove(deviceInfo);
            }
            m_networkSettingView.SendMessage(deviceInfo.IPADDR, results.FirstOrDefault(x => x != "Complete") ?? "Complete", true);
        }

        /// <summary>
        /// A base for the blocking web API requests: 60-second timeout, Digest credentials, JSON
        /// and the stored session cookie, even an empty one. Callers change the content type or
        /// body where they need to.
        /// </summary>
        HttpSenderModel WebApiRequest(HTTP_GET_CGI type, LIST_DEVICEINFO deviceInfo, string strBaseUrl, HTTP_TYPE httpType)
        {
            return new HttpSenderModel
            {
                type = type,
                strUri = string.Format("{0}/cgi-bin/{1}", strBaseUrl, HttpConnector.GetHttpProtocol(type)),
                strID = GetAccountID(deviceInfo),
                strPasswd = GetAccountPass(deviceInfo),
                httpType = httpType,
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = string.Format("ISESSIONID={0}", deviceInfo.strLoginISESSIONID),
                nTimeOutTime = 60000
            };
        }

        void SystemDataDownload(HTTP_GET_CGI type, LIST_DEVICEINFO deviceInfo, string strBaseUrl)
        {
            byte[] savebuffer = null;
            HttpSenderModel request = WebApiRequest(type, deviceInfo, strBaseUrl, HTTP_TYPE.GET);
            // A download GET sends no body, so it carries no content type; the answer stays raw
            // bytes, not text.
            request.httpConType = HTTP_CONTYPE.NON;
            if (!HttpConnector.HttpInterfaceRun(request, ref savebuffer))
            {
                ReportStatus(SET_SYSTEM_GETSYSTEMDATA_STEP1_LOGIN, deviceInfo, Encoding.UTF8.GetString(savebuffer));
                return;
            }

            // The save dialog must run on the UI thread; the downloaded bytes are captured for it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "DB file (*.ndb)|*.ndb";
                // For example "db_<SWVer>_<yyyyMMdd_HHmmss>.ndb", so repeated exports from one
                // device get different names.
                saveFileDialog.FileName = string.Format("db_{0}_{1}.ndb", deviceInfo.SWVer, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                // ShowDialog returns a nullable bool, so only an explicit true writes the file;
                // after a cancel nothing is written or logged.
                if (true == saveFileDialog.ShowDialog())
                {
                    File.WriteAllBytes(saveFileDialog.FileName, savebuffer);
                    LogView(LOGLEVEL.INFO, type.ToString(), deviceInfo.IPADDR, "System data saved: " + saveFileDialog.FileName);
                }
            }));
        }

        void SystemDataUpload(HTTP_GET_CGI type, LIST_DEVICEINFO deviceInfo, string strBaseUrl)
        {
            string strResult = "";
            HttpSenderModel request = WebApiRequest(type, deviceInfo, strBaseUrl, HTTP_TYPE.POST);
            request.httpConType = HTTP_CONTYPE.MULTIPART;
            // The file is read from the path chosen in the system setup view and sent as form
            // field "file".
            request.bySendBuffer = File.ReadAllBytes(m_systemSetupView.GetFileFullName());
            request.FormDataTable = new Dictionary<string, string> { { "name", "file" }, { "filename", m_systemSetupView.GetFileName() } };
            bool bRet = HttpConnector.HttpInterfaceRun(request, ref strResult);
            // The outcome always goes to the system setup view, with "Complete" or the FAIL
            // reason.
            m_systemSetupView.SendMessage(deviceInfo.IPADDR, bRet ? "Complete" : strResult, true);
        }

        /// <summary>NVR/DVR firmware after its login: upload, upgrade, then its progress until the device asks for a reboot.</summary>
        void DvrFirmwareUpgrade(LIST_DEVICEINFO deviceInfo, string strBaseUrl)
        {
            string strIP = deviceInfo.IPADDR;
            m_fwUpdateView.SetStatus(strIP, "Firmware Uploading...");
            // The upload goes to the base URL plus "/upload", with Basic credentials, the session
            // cookie and FirmwareUpdate's two-minute timeout.
            string strAnswer = HttpConnector.FirmwareUpdate(strBaseUrl + "/upload", GetAccountID(deviceInfo), GetAccountPass(deviceInfo), true,
                File.ReadAllBytes(m_fwUpdateView.GetFileFullName()), m_fwUpdateView.GetFileName(), string.Format("ISESSIONID={0}", deviceInfo.strLoginISESSIONID), HTTP_AUTH.BASIC);
            // The device answers with the stored path under the form field name "file0"; an answer
            // that is not JSON or lacks that key ends the job with the raw answer as its status.
            string strPath = (string)TryParse(strAnswer)?["file0"];
            if (strPath == null)
            {
                DvrFirmwareDone(strIP, strAnswer);
                return;
            }

            m_fwUpdateView.SetStatus(strIP, "Firmware Upgrading...");
            string strResult = "";
            HttpSenderModel request = WebApiRequest(SET_DVR_FIRMWARE_UPGRADE, deviceInfo, strBaseUrl, HTTP_TYPE.PUT);
            // The body is {"firmware":{"filepath":...}} with the path the upload returned.
            request.bySendBuffer = Encoding.UTF8.GetBytes(new JObject { ["firmware"] = new JObject { ["filepath"] = strPath } }.ToString());
            // On failure WebApiAnswer has already reported it through ReportStatus, which ends in
            // DvrFirmwareDone.
            if (WebApiAnswer(SET_DVR_FIRMWARE_UPGRADE, deviceInfo, HttpConnector.HttpInterfaceRun(request, ref strResult), strResult) == null)
                return;

            request = WebApiRequest(SET_DVR_FIRMWARE_UPGRADE_PROGRESS, deviceInfo, strBaseUrl, HTTP_TYPE.GET);
            // At most 180 polls, each followed by a one-second sleep, so about three minutes plus
            // request time before the job ends with "FAIL".
            for (int nTry = 0; nTry < 180; nTry++)
            {
                JObject answer = WebApiAnswer(SET_DVR_FIRMWARE_UPGRADE_PROGRESS, deviceInfo, HttpConnector.HttpInterfaceRun(request, ref strResult), strResult);
                if (answer == null)
                    return;
                JToken check = answer["data"]?["check"];
                // state 1 leaves the loop at once and ends with "FAIL".
                if ((int?)check?["state"] == 1)
                    break;
                if ((int?)check?["type"] == 7) // 7: the device asks for a reboot, the upgrade is done
                {
                    DvrFirmwareDone(strIP, "Firmware Update Complete");
                    return;
                }
                // A missing progress value shows as 0%.
                m_fwUpdateView.SetStatus(strIP, string.Format("Firmware Updating - {0}%", (int?)check?["progress"] ?? 0));
                Thread.Sleep(1000);
            }
            DvrFirmwareDone(strIP, "FAIL");
        }

        void DvrFirmwareDone(string strIP, string strStatus)
        {
            // Re-enables the status window's confirm button on the UI thread when that window
            // exists, so the user can close it after any outcome.
            m_fwUpdateView.SetStatus(strIP, strStatus);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (m_fwUpdateView.multiThreadStatusView != null)
                    m_fwUpdateView.multiThreadStatusView.btn_Corfirm.IsEnabled = true;
            }));
        }

        /// <summary>The NVR's users (the "manage" shape PasswordView sends back) into the user list.</summary>
        void ShowUserList(JObject manage)
        {
            // The list is a shared instance, so it is locked while being refilled.
            List<LIST_USERINFO> users = LIST_USERINFO.GetInstance();
            lock (users)
            {
                users.Clear();
                // Users come as flat indexed keys: user_count 2 means userid_0, passwd_0 and so on
                // through index 1. A missing manage object or count gives an empty list, and a
                // missing key leaves its field null.
                int nCount = (int?)manage?["user_count"] ?? 0;
                for (int i = 0; i < nCount; i++)
                {
                    users.Add(new LIST_USERINFO
                    {
                        UserId = (string)manage["userid_" + i],
                        UserPasswd = (string)manage["passwd_" + i],
                        UserGroup = (string)manage["group_name_" + i],
                        UserEmail = (string)manage["email_" + i],
                        UserPhone = (string)manage["phone_" + i],
                        UserDelButVisible = "Visible",
                    });
                }
            }
            // Binding and refresh must happen on the UI thread; the same list instance is assigned
            // each time, so Refresh is what makes the view redraw it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                m_passwordView.UserListView.ItemsSource = users;
                m_passwordView.UserListView.Items.Refresh();
            }));
        }
    }
}
