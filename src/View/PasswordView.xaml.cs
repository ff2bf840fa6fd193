/*
 * Changes the login password on one or many networked devices and edits the user list sent to an
 * NVR. The password buttons read the two password boxes, confirm with the user, open a new
 * CommonStatusView2 and branch on the type byte vend[2]: cameras and NVRs get one GET with the new
 * password in the query, while AI boxes and AI bridges go through check, validate and set JSON
 * requests that report to the status window. The factory-reset button adds a pattern check and
 * sends one unauthenticated PUT per device. The single-device and user-list paths read the device
 * given to SetSelectedDevice.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using DeviceManager.StatusView;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace DeviceManager.View
{
    public partial class PasswordView : UserControl
        {
        /// <summary>
        /// Supplies the account ID and password used for every device request and, for the
        /// multi-device buttons, the list of checked devices.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Device used by the single-device button, UserInfoLoad and the user-list apply; stays
        /// null until SetSelectedDevice is given a non-null value.
        /// </summary>
        LIST_DEVICEINFO m_selectedDeviceinfo;
        /// <summary>
        /// Status window for the current run. Each button press that passes its checks replaces it
        /// with a new window. The AI box, AI bridge and factory-default helpers write their results
        /// to it, so it must exist before they are called.
        /// </summary>
        CommonStatusView2 statusView;
        private char[] capital_check = new char[] { 'a', 'e', 'i', 'o', 'u' };
       
        /// <summary>
        /// UserInfoLoad runs here while m_selectedDeviceinfo is still null, so at construction it
        /// returns without sending anything.
        /// </summary>
        public PasswordView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();
            UserInfoLoad();

        }
        /// <summary>
        /// For an NVR only, posts a login body built from the stored account credentials and the
        /// device's existing session ID. Other device types and an unset device do nothing, and the
        /// response is not read here.
        /// </summary>
        public void UserInfoLoad()
        {
            if (m_selectedDeviceinfo == null)
                return;

            if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.NVR)
            {
                // Time since the Unix epoch. The seconds are truncated to a whole number before
                // scaling, so 100.9 seconds becomes 100 * 1000 = 100000 milliseconds.
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
                JObject loginJson = new JObject();
                loginJson.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
                loginJson.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
                loginJson.Add("maxage", (long)t.TotalSeconds * 1000);

                JObject BodyJson = new JObject();
                BodyJson.Add("login", loginJson);

                string url = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType),
            m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
                // Sent as a POST carrying the JSON body and the session ID already stored on the
                // device entry.
                HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_USER_MANAGEMENT_LOGIN,
                    url, "", mainWindow.GetAccountID(m_selectedDeviceinfo),
                    mainWindow.GetAccountPass(m_selectedDeviceinfo), HTTP_TYPE.POST, BodyJson.ToString(), m_selectedDeviceinfo.strLoginISESSIONID);
            }

        }
        /// <summary>
        /// Null is ignored, so a previously selected device stays selected.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
                return;
            m_selectedDeviceinfo = selectedDeviceinfo;
        }

        /// <summary>
        /// Changes the password of the one selected device. Checks run in order: a device must be
        /// selected, both boxes must match, and the password must not be empty. A No in the
        /// confirmation box ends it without sending anything.
        /// </summary>
        void Btn_Single_PasswordChange(object sender, RoutedEventArgs e)
        {

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            string strChangedPassword = ChangedPassword.Password;
            string strRePassword =  ReEnterChangedPassword.Password;

            if (!strChangedPassword.Equals(strRePassword))
            {
                MessageBox.Show("Re-Enter Password does not match.");
                return;
            }

            if (string.IsNullOrEmpty(strChangedPassword))
            {
                MessageBox.Show("Empty character detected.");
                return;
            }

            var result = MessageBox.Show(string.Format("ID : {0}\nPassword : {1}\nWould you like to change it like this?",
            mainWindow.GetAccountID(m_selectedDeviceinfo), strChangedPassword), "Message", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            // The status window is given a one-element list, so it tracks only this device.
            List<LIST_DEVICEINFO> selectedDevice = new List<LIST_DEVICEINFO>();
            selectedDevice.Add(m_selectedDeviceinfo);
            statusView = new CommonStatusView2();
            statusView.Topmost = true;
            statusView.Show();
            statusView.SetDeviceList(selectedDevice);

            string strQuery = "";
            string url = "";
            // Branches on the device type byte at vend[2]. A device whose byte matches none of the
            // four types gets no request, though the status window is already open.
            if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA)
            {
                // The camera query sets one user (usrcnt0=1) in the ADMIN group, keeping the
                // current account ID and giving it the new password. The request authenticates
                // with the old credentials.
                strQuery = string.Format("&usrcnt0=1&usrid0={0}&passwd0={1}&groupid0=ADMIN",
                mainWindow.GetAccountID(m_selectedDeviceinfo), strChangedPassword);

                url = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType),
                m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);

                // The attempted password is stored on the device entry before the request is sent.
                // This method does not wait for or read the reply, and it writes nothing to the
                // status window for cameras or NVRs.
                m_selectedDeviceinfo.strTryChangePassword = strChangedPassword;
                HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_PASSWORD_CAMERA_SET,
                    url, strQuery, mainWindow.GetAccountID(m_selectedDeviceinfo),
                    mainWindow.GetAccountPass(m_selectedDeviceinfo), HTTP_TYPE.GET, "", "");
            }
            else if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.NVR)
            {
                // The NVR query sends the current stored password as pre_passwd alongside the new
                // one.
                strQuery = string.Format("&pre_passwd={0}&passwd={1}",
                mainWindow.GetAccountPass(m_selectedDeviceinfo), strChangedPassword);

                url = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType),
                m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);

                m_selectedDeviceinfo.strTryChangePassword = strChangedPassword;
                HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_PASSWORD_DVR_SET,
                    url, strQuery, mainWindow.GetAccountID(m_selectedDeviceinfo),
                    mainWindow.GetAccountPass(m_selectedDeviceinfo), HTTP_TYPE.GET, "", "");
            }
            else if(m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX)
            {
                AIBoxPasswordChange(m_selectedDeviceinfo, strChangedPassword);
            }
            else if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)
            {

                AIBridgePasswordChange(m_selectedDeviceinfo, strChangedPassword);
            }

        }

        
        /// <summary>
        /// Three-step password change for an AI box. CHECKPW posts the current ID and password and
        /// needs a true "valid". VALID posts the new password and needs valid.password to be true.
        /// SET puts the new password with role "0" and needs the reply to echo it back. Any failed
        /// request or unexpected reply sends one message to statusView and stops, so later steps
        /// never run after a failure. Only a full pass reports Complete.
        /// </summary>
        private void AIBoxPasswordChange(LIST_DEVICEINFO deviceInfo, string strChangedPassword)
        {
            string strResult = "";
            // Unlike the factory-default URI, a slash is inserted here between the port and the
            // protocol path.
            string strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType),
                                        deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_PASSWORD_CHECKPW));

            string strBody = string.Format("{{\"username\": \"{0}\", \"password\": \"{1}\"}}",
                                    mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo));

            // Every request to the box uses JSON content and digest auth with the stored current
            // credentials; HeaderTable and strCookie are left null.
            var request = new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_PASSWORD_CHECKPW,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                HeaderTable = null,
                bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = null
            };


            // On failure, whatever HttpInterfaceRun left in strResult is shown as the message. The
            // same variable is overwritten by each later request.
            if (!HttpConnector.HttpInterfaceRun(request, ref strResult))
            {
                statusView.SendMessage(deviceInfo.IPADDR, strResult, true);
                return;
            }

            JObject jobResult = JObject.Parse(strResult);
            if (jobResult == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (CHECKPW) - The json data received is invalid.", true);
                return;
            }
         
            // Expects a top-level boolean "valid", e.g. {"valid": true}. A missing field and a
            // false value are reported as separate failures.
            JToken valid = jobResult["valid"];
            if (valid == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (CHECKPW) - There are no valid of Json data", true);
                return;
            }

            // A false here means the stored current credentials were rejected, so the new password
            // is never submitted.
            if (!jobResult["valid"].ToObject<bool>())
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Account information does not match.", true);
                return;
            }

            strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType),
                            deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_PASSWORD_VALID));

            // The validation step sends the new password under the current account ID.
            strBody = string.Format("{{\"username\": \"{0}\", \"password\": \"{1}\"}}",
                                        mainWindow.GetAccountID(deviceInfo), strChangedPassword);


            // Authentication still uses the old stored password, since the change has not been
            // made yet.
            var request2 = new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_PASSWORD_VALID,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                HeaderTable = null,
                bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = null
            };

            if (!HttpConnector.HttpInterfaceRun(request2, ref strResult))
            {
                statusView.SendMessage(deviceInfo.IPADDR, strResult, true);
                return;
            }


            jobResult = JObject.Parse(strResult);
            if (jobResult == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (VALID) - The json data received is invalid.", true);
                return;
            }
          
            // This reply nests its results: "valid" must be an object holding "password" and
            // "username", e.g. {"valid": {"password": true, "username": true}}. Both must be
            // present, but only password is tested.
            valid = jobResult["valid"];
            JToken password = valid["password"];
            JToken username = valid["username"];
            if (password == null || username == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (VALID) - There are no password,username of Json data", true);
                return;
            }

            if (!valid["password"].ToObject<bool>())
            {
                statusView.SendMessage(deviceInfo.IPADDR, "The password is invalid for the rule. Please specify the rule after checking.", true);
                return;
            }


            strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType),
                            deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_PASSWORD_SET));

            // The SET body adds role as the string "0" to the current account ID and new password,
            // and is sent as a PUT rather than a POST.
            strBody = string.Format("{{\"username\": \"{0}\", \"password\": \"{1}\", \"role\": \"0\"}}",
                        mainWindow.GetAccountID(deviceInfo), strChangedPassword);


            var request3 = new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_PASSWORD_SET,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.PUT,
                HeaderTable = null,
                bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = null
            };

            if (!HttpConnector.HttpInterfaceRun(request3, ref strResult))
            {
                statusView.SendMessage(deviceInfo.IPADDR, strResult, true);
                return;
            }

            jobResult = JObject.Parse(strResult);
            if (jobResult == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (SET) - The json data received is invalid.", true);
                return;
            }

            // Success is judged by the reply echoing the new password in a top-level "password"
            // field. Any other value, including a differently formatted one, is reported as a
            // failure.
            JToken changedPassword = jobResult["password"];
            if (changedPassword == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (SET) - There are no password of Json data", true);
                return;
            }

            if (!changedPassword.ToString().Equals(strChangedPassword))
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Failed to change password.", true);
                return;
            }

            statusView.SendMessage(deviceInfo.IPADDR, "Complete", true);

        }



        /// <summary>
        /// Sets the password on a device in factory-default state with a single PUT and no
        /// authentication, though the stored ID and password are still placed on the request. Only
        /// whether the request succeeds is checked; the reply body is not parsed before Complete is
        /// reported.
        /// </summary>
        private void FactoryDefaultDevicePasswordChange(LIST_DEVICEINFO deviceInfo, string strChangedPassword)
        {
            string strResult = "";

            // No slash is added between the port and the path, so any separator must come from the
            // string GetHttpProtocol returns for this request type.
            string strUri = string.Format("{0}://{1}:{2}{3}", Define.GetHttpType(deviceInfo.nHttpType),
                                        deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_PASSWORD_FACTORY_DEFAULT_DEVICE));

            // The body is {"user": {"passwd": <new password>}}, built by concatenation with the
            // password inserted as typed.
            string strBody = "{ \"user\": { \"passwd\": \"" + strChangedPassword + "\"}}";
       


            var request = new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_PASSWORD_FACTORY_DEFAULT_DEVICE,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.PUT,
                HeaderTable = null,
                bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.NO,
                strCookie = null
            };


            if (!HttpConnector.HttpInterfaceRun(request, ref strResult))
            {
                statusView.SendMessage(deviceInfo.IPADDR, strResult, true);
                return;
            }

            statusView.SendMessage(deviceInfo.IPADDR, "Complete", true);
        }


        /// <summary>
        /// Follows the AI box's check, validate and set sequence with two differences. CHECKPW
        /// success is a "result" field equal to "success" rather than a boolean "valid". A failed
        /// CHECKPW request is not reported; it leads to an initial-setup attempt instead.
        /// </summary>
        private void AIBridgePasswordChange(LIST_DEVICEINFO deviceInfo, string strChangedPassword)
        {
            string strResult = "";



            string strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType),
                                        deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_CHECKPW));

            string strBody = string.Format("{{\"username\": \"{0}\", \"password\": \"{1}\"}}",
                                    mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo));


            var request = new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_CHECKPW,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                HeaderTable = null,
                bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = null
            };



            // When the CHECKPW request itself fails, the device is treated as not yet set up, and
            // the new password is PUT to the INIT_SET path for the user name admin. This branch
            // returns on every path, so the validate and set steps below run only after CHECKPW
            // succeeds.
            if (!HttpConnector.HttpInterfaceRun(request, ref strResult))
            {
                strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType),
                            deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_INIT_SET));

                strBody = string.Format("{{\"username\": \"admin\", \"password\": \"{0}\"}}", strChangedPassword);

                // The init request sends no authentication and fills its ID fields with fixed
                // admin values instead of the stored account.
                var requestInit = new HttpSenderModel
                {
                    type = HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_INIT_SET,
                    strUri = strUri,
                    strID = "admin",
                    strPasswd = "1234",
                    httpType = HTTP_TYPE.PUT,
                    HeaderTable = null,
                    bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                    httpConType = HTTP_CONTYPE.JSON,
                    httpAuth = HTTP_AUTH.NO,
                    strCookie = null
                };

                if (!HttpConnector.HttpInterfaceRun(requestInit, ref strResult))
                {
                    statusView.SendMessage(deviceInfo.IPADDR, strResult, true);
                    return;
                }

                // The init reply must carry "result". A missing field and any value other than
                // "success" are reported as separate failures.
                JObject jobResult3 = JObject.Parse(strResult);
                if (jobResult3["result"] == null)
                {
                    statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (SET) - There are no valid of Json data", true);
                    return;
                }

                if (!jobResult3["result"].ToObject<string>().Equals("success"))
                {
                    statusView.SendMessage(deviceInfo.IPADDR, "Failed to change password.", true);
                    return;
                }

                statusView.SendMessage(deviceInfo.IPADDR, "Complete", true);
                return;
            }

            JObject jobResult = JObject.Parse(strResult);
            if (jobResult == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (CHECKPW) - The json data received is invalid.", true);
                return;
            }

            JToken valid = jobResult["result"];
            if (valid == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (CHECKPW) - There are no valid of Json data", true);
                return;
            }

            // The comparison is exact and case-sensitive, so "Success" counts as a mismatch.
            if (!jobResult["result"].ToObject<string>().Equals("success"))
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Account information does not match.", true);
                return;
            }

            strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType),
                            deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_VALID));

            strBody = string.Format("{{\"username\": \"{0}\", \"password\": \"{1}\"}}",
                                        mainWindow.GetAccountID(deviceInfo), strChangedPassword);


            var request2 = new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_VALID,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                HeaderTable = null,
                bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = null
            };

            if (!HttpConnector.HttpInterfaceRun(request2, ref strResult))
            {
                statusView.SendMessage(deviceInfo.IPADDR, strResult, true);
                return;
            }


            jobResult = JObject.Parse(strResult);
            if (jobResult == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (VALID) - The json data received is invalid.", true);
                return;
            }

            // From here on, replies are read exactly as in AIBoxPasswordChange: first the nested
            // valid.password and valid.username, then an echoed top-level password.
            valid = jobResult["valid"];
            JToken password = valid["password"];
            JToken username = valid["username"];
            if (password == null || username == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (VALID) - There are no password,username of Json data", true);
                return;
            }

            if (!valid["password"].ToObject<bool>())
            {
                statusView.SendMessage(deviceInfo.IPADDR, "The password is invalid for the rule. Please specify the rule after checking.", true);
                return;
            }


            strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType),
                            deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_SET));

            strBody = string.Format("{{\"username\": \"{0}\", \"password\": \"{1}\", \"role\": \"0\"}}",
                        mainWindow.GetAccountID(deviceInfo), strChangedPassword);


            var request3 = new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_AIBRIDGE_PASSWORD_SET,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.PUT,
                HeaderTable = null,
                bySendBuffer = Encoding.UTF8.GetBytes(strBody),
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                strCookie = null
            };

            if (!HttpConnector.HttpInterfaceRun(request3, ref strResult))
            {
                statusView.SendMessage(deviceInfo.IPADDR, strResult, true);
                return;
            }

            jobResult = JObject.Parse(strResult);
            if (jobResult == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (SET) - The json data received is invalid.", true);
                return;
            }

            JToken changedPassword = jobResult["password"];
            if (changedPassword == null)
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Password Change Fail (SET) - There are no password of Json data", true);
                return;
            }

            if (!changedPassword.ToString().Equals(strChangedPassword))
            {
                statusView.SendMessage(deviceInfo.IPADDR, "Failed to change password.", true);
                return;
            }

            statusView.SendMessage(deviceInfo.IPADDR, "Complete", true);

        }



        /// <summary>
        /// Applies the new password to every checked device in turn, using the same per-type
        /// branches as the single-device button. Emptiness is tested before the match here, the
        /// opposite order from the single button, and no pattern check is applied.
        /// </summary>
        void Btn_Multi_PasswordChange(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> selectedDevice = mainWindow.GetCheckedDevice();
            if (selectedDevice.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            string strChangedPassword = ChangedPassword.Password;
            string strRePassword = ReEnterChangedPassword.Password;

            if (string.IsNullOrEmpty(strChangedPassword))
            {
                MessageBox.Show("Empty Password detected.");
                return;
            }

            if (!strChangedPassword.Equals(strRePassword))
            {
                MessageBox.Show("Re-Enter Password does not match.");
                return;
            }

            // The confirmation shows the account ID looked up for m_selectedDeviceinfo, not for
            // each checked device.
            var result = MessageBox.Show(string.Format("ID : {0}\nPassword : {1}\nWould you like to change it like this?",
            mainWindow.GetAccountID(m_selectedDeviceinfo), strChangedPassword), "Message", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            // One status window lists all checked devices, and the AI box and bridge helpers below
            // write their per-IP results into it.
            statusView = new CommonStatusView2();
            statusView.Topmost = true;
            statusView.Show();
            statusView.SetDeviceList(selectedDevice);

            // Devices are handled one after another on this thread. HttpInterfaceRun returns its
            // outcome directly, so each helper's requests finish before the next device starts.
            foreach (var device in selectedDevice)
            {
                string strQuery = "";
                string url = "";

                if (device.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA)
                {
                    // Same camera query as the single-device path, with the account ID looked up
                    // for this device.
                    strQuery = string.Format("&usrcnt0=1&usrid0={0}&passwd0={1}&groupid0=ADMIN",
                    mainWindow.GetAccountID(device), strChangedPassword);

                    url = string.Format("{0}://{1}:{2}", Define.GetHttpType(device.nHttpType),
                    device.IPADDR, device.HTTPPort);

                    device.strTryChangePassword = strChangedPassword;
                    HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_PASSWORD_CAMERA_SET,
                        url, strQuery, mainWindow.GetAccountID(device),
                        mainWindow.GetAccountPass(device), HTTP_TYPE.GET, "", "");
                }
                else if (device.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.NVR)
                {
                    strQuery = string.Format("&pre_passwd={0}&passwd={1}",
                    mainWindow.GetAccountPass(device), strChangedPassword);

                    url = string.Format("{0}://{1}:{2}", Define.GetHttpType(device.nHttpType),
                    device.IPADDR, device.HTTPPort);

                    device.strTryChangePassword = strChangedPassword;
                    HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_PASSWORD_DVR_SET,
                        url, strQuery, mainWindow.GetAccountID(device),
                        mainWindow.GetAccountPass(device), HTTP_TYPE.GET, "", "");
                }
                else if (device.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX)
                {
                    AIBoxPasswordChange(device, strChangedPassword);
                }
                else if (device.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)
                {
                    AIBridgePasswordChange(device, strChangedPassword);
                }

            }
        }

        
        /// <summary>
        /// Password rule, called in this class only by the factory-reset button: 8 to 16 characters
        /// inclusive, with at least one ASCII lowercase letter, uppercase letter and digit, plus
        /// one character from the special set below. For example, Abcdef1! passes, abcdef1! fails
        /// for lack of an uppercase letter, and Abc1! fails on length.
        /// </summary>
        private bool check_valid_password(string pw)
        {
            if (pw.Length < 8 || pw.Length > 16)
                return false;

            // The regex classes are ASCII ranges, so accented letters count as neither lower nor
            // upper case.
            if (!System.Text.RegularExpressions.Regex.IsMatch(pw, "[a-z]"))
                return false;

            if (!System.Text.RegularExpressions.Regex.IsMatch(pw, "[A-Z]"))
                return false;

            if (!System.Text.RegularExpressions.Regex.IsMatch(pw, "[0-9]"))
                return false;

            var specialChar = false;
            //" : < > 와 \ 는 제외입니다.
            string special = "~`!@#$%^&*()_-+=[]{}.?/";
            // Stops at the first special character found. A password whose only symbols lie
            // outside this set, such as a space or a colon, returns false.
            for (int i = 0; i < special.Length; i++)
            {
                char c = special[i];


                if (pw.Contains(c.ToString()))
                {
                    specialChar = true;
                    break;
                }
            }

            return specialChar;
        }


        /// <summary>
        /// Sets the same password on every checked device through
        /// FactoryDefaultDevicePasswordChange, after the emptiness, match and pattern checks. Type
        /// bytes are not examined, so every checked device receives the factory-default request.
        /// </summary>
        void Btn_Multi_PasswordChange_factory_reset(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> selectedDevice = mainWindow.GetCheckedDevice();
            if (selectedDevice.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            string strChangedPassword = ChangedPassword.Password;
            string strRePassword = ReEnterChangedPassword.Password;

            if (string.IsNullOrEmpty(strChangedPassword))
            {
                MessageBox.Show("Empty Password detected.");
                return;
            }

            if (!strChangedPassword.Equals(strRePassword))
            {
                MessageBox.Show("Re-Enter Password does not match.");
                return;
            }

            if(!check_valid_password(strChangedPassword))
            {
                MessageBox.Show("Invalid Password pattern.\n At least 8~16 characters.\n At least 1 uppercase and lowercase letter.\n At least 1 number. At least 1 special character: ~`!@#$%^&*()_-+=[]{}.?/");
                return;
            }

            var result = MessageBox.Show(string.Format("ID : {0}\nPassword : {1}\nWould you like to change it like this?",
            mainWindow.GetAccountID(m_selectedDeviceinfo), strChangedPassword), "Message", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            statusView = new CommonStatusView2();
            statusView.Topmost = true;
            statusView.Show();
            statusView.SetDeviceList(selectedDevice);

            foreach (var device in selectedDevice)
            {
                FactoryDefaultDevicePasswordChange(device, strChangedPassword);

            }
        }

        /// <summary>
        /// Can be called from any thread. The call is queued on the application dispatcher and
        /// returns at once, and the message is dropped if no status window exists or it is no
        /// longer loaded.
        /// </summary>
        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                if (statusView != null && statusView.IsLoaded)
                {
                    statusView.SendMessage(strIP, strMessage, IsDone);
                }
            }));

        }

        /// <summary>
        /// After the modal add dialog closes, the list view is rebound to the shared user list and
        /// refreshed, whatever the dialog result, so it shows the list's current contents.
        /// </summary>
        private void UserAddClick(object sender, RoutedEventArgs e)
        {
            UserAddWin userAdd = new UserAddWin();
            userAdd.ShowDialog();
            UserListView.ItemsSource = LIST_USERINFO.GetInstance();
            UserListView.Items.Refresh();
        }

        /// <summary>
        /// The clicked button's DataContext is the row's user entry. When the dialog returns true
        /// and the user ID is not exactly admin or ADMIN, the first shared-list entry with that
        /// user ID is removed. For those two IDs the list is left as it is and only refreshed.
        /// </summary>
        private void UserEditClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            LIST_USERINFO editUserInfo = btn.DataContext as LIST_USERINFO;
            UserAddWin userAdd = new UserAddWin(editUserInfo);
            userAdd.ShowDialog();

            if (userAdd.DialogResult.HasValue && userAdd.DialogResult.Value == true)
            {
                if (editUserInfo.UserId != "admin" && editUserInfo.UserId != "ADMIN")
                {
                    LIST_USERINFO target = LIST_USERINFO.GetInstance().Find(
        delegate (LIST_USERINFO x)
        {
            return x.UserId.Equals(editUserInfo.UserId);
        }
    );
                    LIST_USERINFO.GetInstance().Remove(target);
                }
                

                UserListView.ItemsSource = LIST_USERINFO.GetInstance();
                UserListView.Items.Refresh();
            }
        }

        /// <summary>
        /// The row entry is marked DEL before it is taken out of the shared list, then the view is
        /// rebound and refreshed.
        /// </summary>
        private void UserDeleteClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            LIST_USERINFO deleteUserInfo = btn.DataContext as LIST_USERINFO;

            deleteUserInfo.UserStatus = "DEL";
            LIST_USERINFO.GetInstance().Remove(deleteUserInfo);

            UserListView.ItemsSource = LIST_USERINFO.GetInstance();
            UserListView.Items.Refresh();
        }

        /// <summary>
        /// The empty check also guards UserSetRequestBodyMake, whose trailing-comma trimming needs
        /// at least one entry.
        /// </summary>
        private void UserApplyClick(object sender, RoutedEventArgs e)
        {
            if (UserListView.Items.Count == 0)
            {
                MessageBox.Show("There is no user info.\n Add user info first.");
                return;
            }

            string requestbody = UserSetRequestBodyMake();

            string url = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType),
            m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);


            // The body is posted to the selected device with the session ID stored on its entry.
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_USER_MANAGEMENT_SET,
                url, "", mainWindow.GetAccountID(m_selectedDeviceinfo),
                mainWindow.GetAccountPass(m_selectedDeviceinfo), HTTP_TYPE.POST, requestbody, m_selectedDeviceinfo.strLoginISESSIONID);
        }

        /// <summary>
        /// Builds the user-management body by hand, grouping by field rather than by user: every
        /// userid_N line comes first, then every passwd_N line, and so on, with N the row's
        /// position in the list view. For two users a and b, manage holds user_count 2 and
        /// login_usr_index_in_new_userset 0, then userid_0, userid_1, passwd_0, passwd_1 and so on
        /// through auth_popup_1. log_list holds cnt 2, status_0 and status_1, then the user IDs
        /// again.
        /// </summary>
        private string UserSetRequestBodyMake()
        {
            int index_num = 0;

            string converted_userid = "";
            string converted_passwd = "";
            string converted_group_name = "";
            string converted_email = "";
            string converted_email_server = "";
            string converted_email_notify = "";
            string converted_email_certification = "";
            string converted_phone = "";
            string converted_phone_notify = "";
            string converted_covert = "";
            string converted_auth_popup = "";
            string converted_status = "";


            string string_built_up_userdata = "";


            // Walks the list view's items in their item order, so the indices follow that order;
            // each item is cast to LIST_USERINFO.
            foreach (var device in UserListView.Items)
            {
                LIST_USERINFO userinfo = device as LIST_USERINFO;
                // Each line ends with a comma and newline. Only the last group in each JSON object
                // has its final two characters trimmed below.
                converted_userid = converted_userid + "\"userid_" + index_num.ToString() + "\": \"" + userinfo.UserId + "\",\n";
                converted_passwd = converted_passwd + "\"passwd_" + index_num.ToString() + "\": \"" + userinfo.UserPasswd + "\",\n";
                converted_group_name = converted_group_name + "\"group_name_" + index_num.ToString() + "\": \"" + userinfo.UserGroup + "\",\n";
                converted_email = converted_email + "\"email_" + index_num.ToString() + "\": \"" + userinfo.UserEmail + "\",\n";
                // email_server, email_notify, email_certification, phone_notify and auth_popup are
                // always the unquoted number 0, and covert is always a fixed 16-character string
                // of zeros.
                converted_email_server = converted_email_server + "\"email_server_" + index_num.ToString() + "\": " + "0" + ",\n";
                converted_email_notify = converted_email_notify + "\"email_notify_" + index_num.ToString() + "\": " + "0" + ",\n";
                converted_email_certification = converted_email_certification + "\"email_certification_" + index_num.ToString() + "\": " + "0" + ",\n";
                converted_phone = converted_phone + "\"phone_" + index_num.ToString() + "\": \"" + userinfo.UserPhone + "\",\n";
                converted_phone_notify = converted_phone_notify + "\"phone_notify_" + index_num.ToString() + "\": " + "0" + ",\n";
                converted_covert = converted_covert + "\"covert_" + index_num.ToString() + "\": \"0000000000000000\",\n";
                converted_auth_popup = converted_auth_popup + "\"auth_popup_" + index_num.ToString() + "\": " + "0" + ",\n";
                // Every row is logged with status ADD.
                converted_status = converted_status + "\"status_" + index_num.ToString() + "\": \"ADD\"" + ",\n";
                index_num = index_num + 1;
            }

            string_built_up_userdata = "";

            int TotalUserCount = UserListView.Items.Count;

            string string_built_up_body1 = "";
            string string_built_up_body2 = "";


            string_built_up_body1 = "{\n" + "\"manage\": {\n" + "\"user_count\": " + TotalUserCount.ToString() + ",\n" + "\"login_usr_index_in_new_userset\": 0,\n";
            //마지막의 ,를 제거해 줌
            converted_auth_popup = converted_auth_popup.Substring(0, converted_auth_popup.Length - 2);
            // converted_userid is copied into the manage section here, before it is trimmed, so
            // there it keeps its trailing comma because passwd lines follow. Only the copy placed
            // in log_list is trimmed.
            string_built_up_userdata = converted_userid + converted_passwd + converted_group_name + converted_email + converted_email_server + converted_email_notify + converted_email_certification
            + converted_phone + converted_phone_notify + converted_covert + converted_auth_popup;
            //마지막의 ,를 제거해 줌
            converted_userid = converted_userid.Substring(0, converted_userid.Length - 2);
            // converted_status keeps its trailing comma because the userid lines follow it inside
            // log_list, and those trimmed lines close the object.
            string_built_up_body2 = "},\n" + "\"log_list\": {\n" + "\"cnt\": " + TotalUserCount.ToString() + ",\n" + converted_status + converted_userid + "}\n}";
            return string_built_up_body1 + string_built_up_userdata + string_built_up_body2;
        }

        /// <summary>
        /// Builds the same body shape for a single user at index 0. It uses the account ID looked
        /// up for the selected device, the password typed in ChangedPassword, and the group, email
        /// and phone from the first row of the list view, which therefore must exist.
        /// </summary>
        private string AdminUserPasswordSetRequestBodyMake()
        {
            LIST_USERINFO adminuserinfo = (LIST_USERINFO)UserListView.Items[0];
            int index_num = 0;

            string converted_userid = "";
            string converted_passwd = "";
            string converted_group_name = "";
            string converted_email = "";
            string converted_email_server = "";
            string converted_email_notify = "";
            string converted_email_certification = "";
            string converted_phone = "";
            string converted_phone_notify = "";
            string converted_covert = "";
            string converted_auth_popup = "";
            string converted_status = "";


            string string_built_up_userdata = "";

            converted_userid = "\"userid_" + index_num.ToString() + "\": \"" + mainWindow.GetAccountID(m_selectedDeviceinfo) + "\",\n";
            converted_passwd = "\"passwd_" + index_num.ToString() + "\": \"" + ChangedPassword.Password + "\",\n";
            converted_group_name = "\"group_name_" + index_num.ToString() + "\": \"" + adminuserinfo.UserGroup + "\",\n";
            converted_email = "\"email_" + index_num.ToString() + "\": \"" + adminuserinfo.UserEmail + "\",\n";
            converted_email_server = "\"email_server_" + index_num.ToString() + "\": " + "0" + ",\n";
            converted_email_notify = "\"email_notify_" + index_num.ToString() + "\": " + "0" + ",\n";
            converted_email_certification = "\"email_certification_" + index_num.ToString() + "\": " + "0" + ",\n";
            converted_phone = "\"phone_" + index_num.ToString() + "\": \"" + adminuserinfo.UserPhone + "\",\n";
            converted_phone_notify = "\"phone_notify_" + index_num.ToString() + "\": " + "0" + ",\n";
            converted_covert = "\"covert_" + index_num.ToString() + "\": \"0000000000000000\",\n";
            converted_auth_popup = "\"auth_popup_" + index_num.ToString() + "\": " + "0" + ",\n";
            converted_status = "\"status_" + index_num.ToString() + "\": \"ADD\"" + ",\n";
            string_built_up_userdata = "";

            // user_count and the log_list cnt are both fixed at 1 to match the single entry.
            int TotalUserCount = 1;

            string string_built_up_body1 = "";
            string string_built_up_body2 = "";


            string_built_up_body1 = "{\n" + "\"manage\": {\n" + "\"user_count\": " + TotalUserCount.ToString() + ",\n" + "\"login_usr_index_in_new_userset\": 0,\n";
            //마지막의 ,를 제거해 줌
            converted_auth_popup = converted_auth_popup.Substring(0, converted_auth_popup.Length - 2);
            string_built_up_userdata = converted_userid + converted_passwd + converted_group_name + converted_email + converted_email_server + converted_email_notify + converted_email_certification
            + converted_phone + converted_phone_notify + converted_covert + converted_auth_popup;
            //마지막의 ,를 제거해 줌
            converted_userid = converted_userid.Substring(0, converted_userid.Length - 2);
            string_built_up_body2 = "},\n" + "\"log_list\": {\n" + "\"cnt\": " + TotalUserCount.ToString() + ",\n" + converted_status + converted_userid + "}\n}";
            return string_built_up_body1 + string_built_up_userdata + string_built_up_body2;
        }
    }
}
