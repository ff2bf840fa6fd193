/*
 * Reads and writes the date, time, time zone and time-sync settings of networked devices, picking
 * the request style from the device type byte in vend[2]. Cameras go through a session flow that
 * starts with a login POST here and sends the settings later through DeviceSetup. AI box and
 * bridge devices are read and written directly with digest-authenticated GET and POST calls. The
 * two sync button handlers first copy every control value into the private fields, so the setup
 * methods and worker threads all build their requests from the same snapshot. Progress and results
 * go to a status window through SendMessage, which posts to the UI dispatcher.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using DeviceManager.StatusView;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace DeviceManager.View
{
    /// <summary>
    /// TimeSettingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class TimeSettingView : UserControl
    {
        /// <summary>
        /// Time zone labels bound to cb_Timezone, so a list index is also the timezoneIndex stored
        /// for cameras. For AI devices, the text after the first space is sent as "tz", and reading
        /// "tz" back finds the first entry containing it.
        /// </summary>
        string[] szTimezone = new string[] {"GMT-12:00",
            "GMT-11:00 Pacific/Midway",
            "GMT-10:00 Pacific/Hawaii",
            "GMT-09:00 America/Anchorage",
            "GMT-08:00 America/LA",
            "GMT-07:00 America/Phoenix",
            "GMT-06:00 America/CST",
            "GMT-05:00 America/EST",
            "GMT-04:00 America/Halifax",
            "GMT-03:30 America/St_Johns",
            "GMT-03:00 America/Sao_Paulo",
            "GMT-02:00 Mid Atlantic",
            "GMT-01:00 Atlantic/Azores",
            "GMT+00:00 Europe/London",
            "GMT+01:00 Europe/Berlin",
            "GMT+02:00 Europe/Istanbul",
            "GMT+02:00 Africa/Cairo",
            "GMT+03:00 Europe/Moscow",
            "GMT+03:30 Asia/Tehran",
            "GMT+04:00 Asia/Muscat",
            "GMT+04:30 Asia/Kabul",
            "GMT+05:00 Asia/Karachi",
            "GMT+05:30 Asia/Calcutta",
            "GMT+05:45 Asia/Katmandu",
            "GMT+06:00 Asia/Dhaka",
            "GMT+06:30 Asia/Rangoon",
            "GMT+07:00 Asia/Bangkok",
            "GMT+08:00 Asia/Beijing",
            "GMT+09:00 Asia/Tokyo",
            "GMT+09:00 Asia/Seoul",
            "GMT+09:30 Australia/Darwin",
            "GMT+09:30 Australia/Adelaide",
            "GMT+10:00 Australia/Brisbane",
            "GMT+11:00 Pacific/Noumea",
            "GMT+12:00 Newzealand",
            "GMT+08:00 Australia/Perth",
            "GMT+02:00 Mideast/Jordan",
            "GMT+02:00 Mideast/Lebanon",
            "GMT+02:00 Mideast/Syria",
            "GMT+03:00 Mideast/SaudiArabia",
            "GMT+03:00 Mideast/Iraq",
            "GMT+03:30 Mideast/Iran",
            "GMT+04:00 Mideast/UAE",
            "GMT+10:00 Australia/Sydney",
            "GMT-07:00 America/Edmonton",};
        private MainWindow mainWindow;
        /// <summary>
        /// Device chosen by SetSelectedDevice; Btn_Single_timeSync acts on it and the format-error
        /// log uses its address.
        /// </summary>
        LIST_DEVICEINFO m_selectedDeviceinfo;
        /// <summary>
        /// Replaced each time a sync button confirms; SendMessage writes only to the most recent
        /// window and skips the write when none exists.
        /// </summary>
        CommonStatusView2 m_statusView = null;

        /// <summary>
        /// Snapshot fields below are filled by a sync button handler and then read by DeviceSetup,
        /// SetAiboxTime and SetAiBridgeTime, possibly from worker threads.
        /// </summary>
        string strTimeServer = "";
        int nDateFormat;
        int nTimeformat;

        bool bDst = true;
        int nTimezoneIndex = 0;

        bool bUseNTPSync = true;
        int nTimeSyncHour;

        /// <summary>
        /// Picked local date and time; nPickHour is the 12-hour combo value 0..11 and nPickHourSep
        /// is the am/pm index (1 = pm).
        /// </summary>
        int nPickYear;
        int nPickMon;
        int nPIckDay;
        int nPickHour;
        int nPickMin;
        int nPickHourSep;

        public TimeSettingView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();
            cb_Timezone.ItemsSource = szTimezone;

            // 초기화
            Radio_TimeSync_NTP.IsChecked = true;
            TB_NTPSyncAddr.Text = "POOL.NTP.ORG";
            // Hour items 0..11 and minute items 0..59 make each index equal its value, so later
            // code sets SelectedIndex directly from an hour or minute.
            for (int i = 0; i < 12; i++)
            {
                cb_time_hour.Items.Add(i);
            }

            for (int i = 0; i < 60; i++)
            {
                cb_time_min.Items.Add(i);
            }

            cb_time_ampm.Items.Add("am");
            cb_time_ampm.Items.Add("pm");

            // Shows the PC clock until a device reply replaces it.
            UpdateCurTime();

            tb_suported_device.Text = string.Format("Supported Devices - Camera, {0}", ConfigurationManager.AppSettings["AIBoxName"]);
            tb_time_sync_device.Text = string.Format("Note: Time sync not supported on {0}. ", ConfigurationManager.AppSettings["AIBoxName"]);
        }


        /// <summary>
        /// Splits the current hour into a 12-hour index plus am/pm, e.g. 14 gives hour index 2 with
        /// pm and 0 gives hour index 0 with am.
        /// </summary>
        private void UpdateCurTime()
        {
            int nCurMin = DateTime.Now.Minute;
            int nCurHour = DateTime.Now.Hour;

            if (nCurHour >= 12)
            {
                cb_time_hour.SelectedIndex = nCurHour - 12;
                cb_time_ampm.SelectedIndex = 1;
            }
            else
            {
                cb_time_hour.SelectedIndex = nCurHour;
                cb_time_ampm.SelectedIndex = 0;
            }

            cb_time_min.SelectedIndex = nCurMin;

            dp_time_calander.SelectedDate = DateTime.Now;
        }

        /// <summary>
        /// Loads the device's current settings into the controls. Cameras only get a login request
        /// here, while AI boxes and bridges are queried twice, once for setup info and once for the
        /// time. A null device or missing vend data leaves the previous selection in place.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null) return;

            if (selectedDeviceinfo.mDeviceData.vend == null)
            {
                return;
            }

            m_selectedDeviceinfo = selectedDeviceinfo;

            // vend[2] holds the device type byte; a type that is neither camera, AI box nor AI
            // bridge is stored but nothing is requested.
            if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA)
            {
                // Seconds since the Unix epoch in UTC; the cast truncates to whole seconds before
                // the multiply, so the millisecond timestamp always ends in 000.
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                JObject preData = new JObject();
                preData.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
                preData.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
                preData.Add("timestamp", (long)t.TotalSeconds * 1000);

                JObject logindata = new JObject();
                logindata.Add("login", preData);


                String strUri = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
                // Sends only the first step of the camera sequence; the reply is handled by
                // HttpConnector, not in this method.
                HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN, strUri, "",
                    mainWindow.GetAccountID(m_selectedDeviceinfo),
                    mainWindow.GetAccountPass(m_selectedDeviceinfo),
                    HTTP_TYPE.POST, logindata.ToString(), "");
            }
            else if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX
                || selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)
            {
                String strRetData = "";

                // The AI box command is the default and is swapped for the bridge command when
                // DEVICETYPE marks a bridge.
                HTTP_GET_CGI command = HTTP_GET_CGI.SET_ADBOX_DATETIME_SETUPINFO;
                if (selectedDeviceinfo.DEVICETYPE == Define.DEVICE_TYPE_AIBRIDGE)
                    command = HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_SETUPINFO;

                String strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(selectedDeviceinfo.nHttpType), selectedDeviceinfo.IPADDR, selectedDeviceinfo.HTTPPort,
                    HttpConnector.GetHttpProtocol(command));

                // A failed request returns quietly and leaves the controls as they were.
                if (false == HttpConnector.HttpInterfaceRun(
                    new HttpSenderModel
                    {
                        type = command,
                        strUri = strUri,
                        strID = mainWindow.GetAccountID(selectedDeviceinfo),
                        strPasswd = mainWindow.GetAccountPass(selectedDeviceinfo),
                        httpType = HTTP_TYPE.GET,
                        bySendBuffer = null,
                        FormDataTable = null,
                        httpAuth = HTTP_AUTH.DIGEST
                    }, ref strRetData))
                {
                    return;
                }

                // Reply text that does not parse ends the load before any control changes.
                JObject retInfo = MainWindow.TryParse(strRetData);
                if (retInfo == null)
                    return;

                // Fills the sync mode, formats, DST, server and zone controls from the same reply
                // text.
                AiDeviceSetupInfo(strRetData);

                // Remembers the device's date order on the device record so AiDeviceSetTime can
                // parse the time reply. The checks run in sequence and the last match wins; when
                // none match, the earlier value is kept.
                JToken retToken = retInfo["datefmt"];
                if (retToken != null)
                {
                    if (retToken.ToString().Contains("%Y/%m/%d")) { selectedDeviceinfo.nAiBoxtimeFmt = 0; }
                    if (retToken.ToString().Contains("%m/%d/%Y")) { selectedDeviceinfo.nAiBoxtimeFmt = 1; }
                    if (retToken.ToString().Contains("%d/%m/%Y")) { selectedDeviceinfo.nAiBoxtimeFmt = 2; }
                }

                // Second request reads the device clock, reusing strRetData to receive the reply.
                command = HTTP_GET_CGI.SET_ADBOX_DATETIME_TIME;
                if (selectedDeviceinfo.DEVICETYPE == Define.DEVICE_TYPE_AIBRIDGE)
                    command = HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_TIME;

                strUri = string.Format("{0}://{1}:{2}/{3}?format=yyyymmdd", Define.GetHttpType(selectedDeviceinfo.nHttpType), selectedDeviceinfo.IPADDR, selectedDeviceinfo.HTTPPort,
                    HttpConnector.GetHttpProtocol(command));

                if (false == HttpConnector.HttpInterfaceRun(
                    new HttpSenderModel
                    {
                        type = command,
                        strUri = strUri,
                        strID = mainWindow.GetAccountID(selectedDeviceinfo),
                        strPasswd = mainWindow.GetAccountPass(selectedDeviceinfo),
                        httpType = HTTP_TYPE.GET,
                        bySendBuffer = null,
                        FormDataTable = null,
                        httpAuth = HTTP_AUTH.DIGEST
                    }, ref strRetData))
                {
                    return;
                }

                // Parses with the date order found above; if "datefmt" was absent, this is
                // whatever nAiBoxtimeFmt held before.
                AiDeviceSetTime(strRetData, selectedDeviceinfo.nAiBoxtimeFmt);
            }
        }

        /// <summary>
        /// Maps the device's setup JSON onto the controls; keys that are missing leave their
        /// control unchanged. JObject.Parse throws on text that is not JSON, so callers pass only
        /// text already accepted by MainWindow.TryParse.
        /// </summary>
        private void AiDeviceSetupInfo(String strRetData)
        {
            JObject result = JObject.Parse(strRetData);
            JToken temp = result["auto_sync"];
            if (null != temp)
            {
                // The two radio buttons are set together so the sync mode shown always has exactly
                // one choice checked.
                if (false == temp.ToObject<bool>())
                {
                    Radio_TimeSync_NTP.IsChecked = false;
                    Radio_TimeSync_PC.IsChecked = true;
                }
                else
                {
                    Radio_TimeSync_NTP.IsChecked = true;
                    Radio_TimeSync_PC.IsChecked = false;
                }
            }


            // Date format index order is 0 = year/month/day, 1 = month/day/year, 2 =
            // day/month/year, the same order SetAiboxTime and SetAiBridgeTime use when writing it
            // back.
            temp = result["datefmt"];
            if (null != temp)
            {
                if (temp.ToString().Contains("%Y/%m/%d"))
                {
                    CB_dateFormat.SelectedIndex = 0;
                }
                if (temp.ToString().Contains("%m/%d/%Y"))
                {
                    CB_dateFormat.SelectedIndex = 1;
                }
                if (temp.ToString().Contains("%d/%m/%Y"))
                {
                    CB_dateFormat.SelectedIndex = 2;
                }
            }

            // DST combo index 1 means on and 0 means off, matching how the sync handlers turn the
            // index back into bDst.
            temp = result["dst"];
            if (null != temp)
            {
                if (temp.ToObject<bool>() == true)
                {
                    CB_dst.SelectedIndex = 1;
                }
                else
                {
                    CB_dst.SelectedIndex = 0;
                }
            }

            // A format containing the am/pm marker %p selects the 12-hour entry (index 1); any
            // other format selects 24-hour (index 0).
            temp = result["timefmt"];
            if (null != temp)
            {
                if (temp.ToString().Contains("%p"))
                {
                    CB_timeFormat.SelectedIndex = 1;
                }
                else
                {
                    CB_timeFormat.SelectedIndex = 0;
                }
            }

            temp = result["timesvr"];
            if (null != temp)
            {
                TB_NTPSyncAddr.Text = temp.ToString();
            }

            // First label containing the device's zone text wins, e.g. "Asia/Seoul" selects index
            // 29; text found in no label leaves the selection unchanged.
            temp = result["tz"];
            if (null != temp)
            {
                for (int i = 0; i < szTimezone.Length; i++)
                {
                    if (szTimezone[i].Contains(temp.ToString()))
                    {
                        cb_Timezone.SelectedIndex = i;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Parses a reply whose "datetime" is "date time" or "date time am/pm", with the date split
        /// on '/' in the order given by nTimeFmt, and shows it in the hour, minute, am/pm and
        /// calendar controls. Text with too few parts or a wrong count of fields returns without
        /// changing anything.
        /// </summary>
        private void AiDeviceSetTime(String strRetData, int nTimeFmt)
        {
            JObject result = MainWindow.TryParse(strRetData);
            // TryParse may return null, and the null-conditional keeps that case on the early
            // return below.
            JToken tempToken = result?["datetime"];
            if (null == tempToken)
                return;

            string strRawDateTime = tempToken.ToString();
            System.DateTime dateTime = new System.DateTime();

            try
            {
                char[] delimi = { '\n', '\t', ' ' };
                // Splitting on whitespace and dropping empties leaves two tokens for 24-hour text
                // or three when an am/pm marker follows.
                string[] strRawTimeToken = strRawDateTime.Split(delimi, StringSplitOptions.RemoveEmptyEntries);
                if (strRawTimeToken.Length < 2)
                    return;

                string[] strDateToken = strRawTimeToken[0].Split(new char[] { '/' });
                string[] strTimeToken = strRawTimeToken[1].Split(new char[] { ':' });

                // Exactly three date parts and three time parts are required; seconds are checked
                // for presence but never read.
                if (strDateToken.Length != 3 || strTimeToken.Length != 3)
                    return;

                // These defaults stay in use only when nTimeFmt is not 0, 1 or 2.
                int nYear = 2000;
                int nMonth = 1;
                int nDay = 1;


                // Same numbering as datefmt: 0 reads year/month/day, 1 reads month/day/year, 2
                // reads day/month/year.
                if (nTimeFmt == 0)
                {
                    nYear = Convert.ToInt32(strDateToken[0]);
                    nMonth = Convert.ToInt32(strDateToken[1]);
                    nDay = Convert.ToInt32(strDateToken[2]);
                }
                else if (nTimeFmt == 1)
                {
                    nYear = Convert.ToInt32(strDateToken[2]);
                    nMonth = Convert.ToInt32(strDateToken[0]);
                    nDay = Convert.ToInt32(strDateToken[1]);
                }
                else if (nTimeFmt == 2)
                {
                    nYear = Convert.ToInt32(strDateToken[2]);
                    nMonth = Convert.ToInt32(strDateToken[1]);
                    nDay = Convert.ToInt32(strDateToken[0]);
                }

                int nHour = Convert.ToInt32(strTimeToken[0]);
                int nMinute = Convert.ToInt32(strTimeToken[1]);


                // 24-hour text: the hour is used as given for the DateTime, then reduced for the
                // 12-hour combo, e.g. "14:07:00" gives pm and hour 2.
                if (strRawTimeToken.Length == 2)
                {
                    dateTime = new DateTime(nYear, nMonth, nDay, nHour, nMinute, 0);


                    if (nHour >= 12)
                    {
                        nHour -= 12;
                        cb_time_ampm.SelectedIndex = 1;
                    }
                    else
                    {
                        cb_time_ampm.SelectedIndex = 0;
                    }
                }
                // 12-hour text: for pm, hour % 12 + 12 maps "02:07:00 pm" to 14 and "12:07:00 pm"
                // to 12; for anything else the hour is used as parsed.
                if (strRawTimeToken.Length == 3)
                {
                    if (strRawTimeToken[2].ToLower().Equals("pm"))
                    {
                        dateTime = new DateTime(nYear, nMonth, nDay, nHour % 12 + 12, nMinute, 0);
                        cb_time_ampm.SelectedIndex = 1;
                    }
                    else
                    {
                        dateTime = new DateTime(nYear, nMonth, nDay, nHour, nMinute, 0);
                        cb_time_ampm.SelectedIndex = 0;
                    }
                }

                // The modulo keeps the combo index in 0..11 for both branches, since the
                // three-token path never reduces nHour itself.
                cb_time_hour.SelectedIndex = nHour % 12;
                cb_time_min.SelectedIndex = nMinute;
                dp_time_calander.SelectedDate = dateTime;

            }
            catch (FormatException)
            {
                // A non-numeric field from Convert.ToInt32 lands here and leaves the controls
                // partly updated.
                mainWindow.LogView(LOGLEVEL.ERROR, "TIMESYNC", m_selectedDeviceinfo.IPADDR, "The device time is not in the correct format.");
            }
            Console.WriteLine(dateTime.ToString());


        }

        /// <summary>
        /// Fills the controls from the camera settings JSON held on the device record. The work is
        /// posted to the UI dispatcher, so this may be called from a non-UI thread.
        /// </summary>
        public void SetControl(LIST_DEVICEINFO deviceinfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                JObject JsonData = deviceinfo.json_DeviceFromWebTimeSync;
                // A device with no camera settings JSON yet leaves the controls unchanged.
                if (JsonData == null) return;
                try
                {
                    TB_NTPSyncAddr.Text = JsonData["timeServer"].ToString();
                    // Stored formats are combo indexes, so the camera JSON uses the same 0/1/2
                    // numbering as the controls.
                    CB_dateFormat.SelectedIndex = JsonData["dateFormat"].ToObject<int>();
                    CB_timeFormat.SelectedIndex = JsonData["timeFormat"].ToObject<int>();

                    if (false == JsonData["autoTimeSync"].ToObject<bool>())
                    {
                        Radio_TimeSync_NTP.IsChecked = false;
                        Radio_TimeSync_PC.IsChecked = true;
                    }
                    else
                    {
                        Radio_TimeSync_NTP.IsChecked = true;
                        Radio_TimeSync_PC.IsChecked = false;
                    }

                    // timezoneIndex is a position in szTimezone, not a zone name, so the list
                    // order must stay fixed for stored camera values to keep their meaning.
                    cb_Timezone.SelectedIndex = JsonData["timezoneIndex"].ToObject<int>();
                    CB_TimeSyncHour.SelectedIndex = JsonData["syncTime"].ToObject<int>();

                    if (false == JsonData["dst"].ToObject<bool>())
                    {
                        CB_dst.SelectedIndex = 0;
                    }
                    else
                    {
                        CB_dst.SelectedIndex = 1;
                    }

                    // systemLocalTime is optional; its hour is split into 12-hour index and am/pm,
                    // e.g. 0 gives hour 0 am and 12 gives hour 0 pm.
                    JToken deviceTime = JsonData["systemLocalTime"];
                    if (deviceTime != null)
                    {
                        int hour = deviceTime["hour"].ToObject<int>();
                        int min = deviceTime["min"].ToObject<int>();
                        int year = deviceTime["year"].ToObject<int>();
                        int month = deviceTime["mon"].ToObject<int>();
                        int day = deviceTime["mday"].ToObject<int>();

                        if (hour >= 12)
                        {
                            hour -= 12;
                            cb_time_ampm.SelectedIndex = 1;
                        }
                        else
                        {
                            cb_time_ampm.SelectedIndex = 0;
                        }

                        cb_time_hour.SelectedIndex = hour;
                        cb_time_min.SelectedIndex = min;
                        dp_time_calander.SelectedDate = new DateTime(year, month, day);
                    }


                }
                catch (Exception )
                {
                    // A missing key makes the indexer return null, and the call on it throws into
                    // this catch, so one absent field stops the remaining controls from updating.
                    mainWindow.LogView(LOGLEVEL.ERROR, "TIMESYNC", deviceinfo.IPADDR, "The json data received is invalid.");
                }
            }));
                
        }

        /// <summary>
        /// Writes the last snapshot from a sync button into the device's camera JSON and posts the
        /// whole object with the stored session id. It edits deviceinfo.json_DeviceFromWebTimeSync
        /// in place, so that object must exist and already hold the session state.
        /// </summary>
        public void DeviceSetup(LIST_DEVICEINFO deviceinfo)
        {
            JObject JsonData = deviceinfo.json_DeviceFromWebTimeSync;
            // These values come from the most recent sync button click, not from the controls at
            // call time.
            JsonData["dateFormat"] = nDateFormat;
            JsonData["timeFormat"] = nTimeformat;
            JsonData["autoTimeSync"] = bUseNTPSync;
            JsonData["timeServer"] = strTimeServer;
            JsonData["syncTime"] = nTimeSyncHour;
            JsonData["timezoneIndex"] = nTimezoneIndex;
            JsonData["dst"] = bDst;

            DateTime now = DateTime.Now;
            JObject set_time = new JObject();

            // Converts the 12-hour pick back to 24-hour, e.g. hour 2 pm gives 14 and hour 0 pm
            // gives 12.
            int nHour = nPickHour;
            if (nPickHourSep == 1) nHour = nPickHour + 12;

            // With NTP sync chosen, setTime is sent as an empty object so the manual time is not
            // applied.
            if (!bUseNTPSync)
            {
                set_time.Add("year", nPickYear);
                set_time.Add("mon", nPickMon);
                set_time.Add("mday", nPIckDay);
                set_time.Add("hour", nHour);
                set_time.Add("min", nPickMin);
                set_time.Add("sec", 0);
            }
                        
            // JObject.Add throws when the key already exists, so setTime must not be present on
            // the object before this call.
            JsonData.Add("setTime", set_time);

            String strUri = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceinfo.nHttpType), deviceinfo.IPADDR, deviceinfo.HTTPPort);
            // Final step of the camera sequence; the body is the updated device JSON, sent with
            // the session id obtained by the earlier steps.
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_TIMESYNC_STEP3_SET, strUri, "",
                mainWindow.GetAccountID(deviceinfo),
                mainWindow.GetAccountPass(deviceinfo),
                HTTP_TYPE.POST, deviceinfo.json_DeviceFromWebTimeSync.ToString(), deviceinfo.strLoginISESSIONID);
        }

        /// <summary>
        /// Sync for the single selected device. Every control value is copied into the snapshot
        /// fields first, which needs a date picked in the calendar and an hour and minute selected,
        /// or the Value and SelectedItem reads throw.
        /// </summary>
        private void Btn_Single_timeSync(object sender, RoutedEventArgs e)
        {
            strTimeServer = TB_NTPSyncAddr.Text;

            nDateFormat = CB_dateFormat.SelectedIndex;
            nTimeformat = CB_timeFormat.SelectedIndex;

            bUseNTPSync = Radio_TimeSync_NTP.IsChecked.Value;
            nTimezoneIndex = cb_Timezone.SelectedIndex;
            nTimeSyncHour = CB_TimeSyncHour.SelectedIndex;

            nPickYear = dp_time_calander.SelectedDate.Value.Year;
            nPickMon = dp_time_calander.SelectedDate.Value.Month;
            nPIckDay = dp_time_calander.SelectedDate.Value.Day;
            // SelectedItem holds the int added in the constructor, so the string round trip
            // returns the hour 0..11.
            nPickHour = Convert.ToInt32(cb_time_hour.SelectedItem.ToString());
            nPickMin = Convert.ToInt32(cb_time_min.SelectedItem.ToString());
            nPickHourSep = cb_time_ampm.SelectedIndex;

            // The list is built before the null check below; the check then stops the flow before
            // the list is used.
            List<LIST_DEVICEINFO> deviceList = new List<LIST_DEVICEINFO>();
            deviceList.Add(m_selectedDeviceinfo);

            if (CB_dst.SelectedIndex == 0) bDst = false;
            else bDst = true;

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }


            // Answering No stops here, before any status window or request.
            if (MessageBox.Show(string.Format("Change date/time for {0}?", m_selectedDeviceinfo.IPADDR), "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            // A new status window is made for each run; later SendMessage calls target only this
            // one.
            m_statusView = new CommonStatusView2();
            m_statusView.Topmost = true;
            m_statusView.Show();

            m_statusView.SetDeviceList(deviceList);

            // Cameras start the login step of the set flow; the AI types are written synchronously
            // on the UI thread here.
            if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA)
            {
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                JObject preData = new JObject();
                preData.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
                preData.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
                preData.Add("timestamp", (long)t.TotalSeconds * 1000);

                JObject logindata = new JObject();
                logindata.Add("login", preData);

                String strUri = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
                HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET, strUri, "",
                    mainWindow.GetAccountID(m_selectedDeviceinfo),
                    mainWindow.GetAccountPass(m_selectedDeviceinfo),
                    HTTP_TYPE.POST, logindata.ToString(), "");
            }
            else if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX)
            {
                SetAiboxTime(m_selectedDeviceinfo);
            }
            else if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)
            {
                SetAiBridgeTime(m_selectedDeviceinfo);
            }




        }

        /// <summary>
        /// Sync for every checked device, using the same snapshot as the single button but running
        /// each device on its own thread.
        /// </summary>
        private void Btn_Multi_TimeSync(object sender, RoutedEventArgs e)
        {
            strTimeServer = TB_NTPSyncAddr.Text;

            nDateFormat = CB_dateFormat.SelectedIndex;
            nTimeformat = CB_timeFormat.SelectedIndex;

            bUseNTPSync = Radio_TimeSync_NTP.IsChecked.Value;
            nTimezoneIndex = cb_Timezone.SelectedIndex;
            nTimeSyncHour = CB_TimeSyncHour.SelectedIndex;

            nPickYear = dp_time_calander.SelectedDate.Value.Year;
            nPickMon = dp_time_calander.SelectedDate.Value.Month;
            nPIckDay = dp_time_calander.SelectedDate.Value.Day;
            nPickHour = Convert.ToInt32(cb_time_hour.SelectedItem.ToString());
            nPickMin = Convert.ToInt32(cb_time_min.SelectedItem.ToString());
            nPickHourSep = cb_time_ampm.SelectedIndex;

            if (CB_dst.SelectedIndex == 0) bDst = false;
            else bDst = true;

            // Devices come from the checked state in the main window, not from
            // m_selectedDeviceinfo.
            List<LIST_DEVICEINFO> deviceList = mainWindow.GetCheckedDevice();
            if (deviceList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            
            // The status window gets the full list before any thread starts, so each reply has a
            // row to land in.
            if (MessageBox.Show("Do you really want to do Setting?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            m_statusView = new CommonStatusView2();
            m_statusView.Topmost = true;
            m_statusView.Show();

            m_statusView.SetDeviceList(deviceList);

            // The foreach variable is fresh on each pass in C# 5 and later, so each lambda
            // captures its own device.
            foreach (LIST_DEVICEINFO deviceInfo in deviceList)
            {
                // Threads are neither joined nor tracked; results reach the UI only through
                // SendMessage, which posts to the dispatcher.
                Thread thread = new Thread(() =>
                {
                    GetMultiThreadRun(deviceInfo);
                });
                thread.Start();
            }

        }

        /// <summary>
        /// Chooses the set path from the device type byte. It runs on a worker thread and reads
        /// only the snapshot fields and the device record, never the controls.
        /// </summary>
        public void GetMultiThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            if (deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA)
            {
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                JObject preData = new JObject();
                preData.Add("userid", mainWindow.GetAccountID(deviceInfo));
                preData.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                preData.Add("timestamp", (long)t.TotalSeconds * 1000);

                JObject logindata = new JObject();
                logindata.Add("login", preData);

                String strUri = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
                HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET, strUri, "",
                    mainWindow.GetAccountID(deviceInfo),
                    mainWindow.GetAccountPass(deviceInfo),
                    HTTP_TYPE.POST, logindata.ToString(), "");
            }
            else if(deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX)
            {
                SetAiboxTime(deviceInfo);
            }
            else if (deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)
            {
                SetAiBridgeTime(deviceInfo);
            }
        }

        /// <summary>
        /// Sets an AI bridge in two POSTs: first the clock, then the sync mode, formats, server and
        /// zone. A failure on either reports the reply and stops, so the second is sent only after
        /// the first succeeds.
        /// </summary>
        private void SetAiBridgeTime(LIST_DEVICEINFO deviceInfo)
        {
            String strRetData = "";

            // Hour 0..11 plus pm becomes 12..23; am keeps 0..11.
            int nHour = nPickHour;
            if (nPickHourSep == 1) nHour = nPickHour + 12;
            int nMin = nPickMin;

            String strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort,
                    HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_TIME));

            // Doubled braces emit literal JSON braces, and the numbers are not zero-padded, e.g. 2
            // pm and minute 5 give "...14:5:00" with unpadded date parts.
            String strData = string.Format("{{\"datetime\": \"{0}-{1}-{2} {3}:{4}:00\" }}",
                nPickYear, nPickMon, nPIckDay, nHour, nMin);

            // The clock write uses a 3000 timeout; the setup write below sets none.
            if (false == HttpConnector.HttpInterfaceRun(
            new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_TIME,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                bySendBuffer = Encoding.UTF8.GetBytes(strData),
                FormDataTable = null,
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                nTimeOutTime = 3000
            }, ref strRetData))
            {
                // On failure the raw reply text is shown as the result for that address.
                SendMessage(deviceInfo.IPADDR, strRetData, true);
                return;
            }

            // Rebuilds the device's format strings from combo indexes, the reverse of what
            // AiDeviceSetupInfo reads.
            string strDate = "%Y/%m/%d";
            string strTime = "%H:%M:%S";
            string strTimeSvr = strTimeServer;
            string strTimeZone = "";

            string strAutoSync = "true";
            string strDst = "true";

            if (!bUseNTPSync) { strAutoSync = "false"; }
            if (!bDst) { strDst = "false"; }

            // Any date index other than 0 or 1, including -1 for no selection, falls through to
            // day/month/year.
            if (nDateFormat == 0)
            {
                strDate = "%Y/%m/%d";
            }
            else if (nDateFormat == 1)
            {
                strDate = "%m/%d/%Y";
            }
            else
            {
                strDate = "%d/%m/%Y";
            }

            if (nTimeformat == 0)
            {
                strTime = "%H:%M:%S";
            }
            else if (nTimeformat == 1)
            {
                // An unselected time format (-1) keeps the 24-hour default set above.
                strTime = "%l:%M:%S %p";
            }

            // Splitting into at most two parts keeps multi-word names whole, e.g. "GMT-02:00 Mid
            // Atlantic" gives "Mid Atlantic". "GMT-12:00" has no second part and no selection
            // gives an empty array, and both leave tz empty.
            string[] szToken = nTimezoneIndex < 0 ? new string[0] : szTimezone[nTimezoneIndex].Split(new char[] { ' ' }, 2);
            if (szToken.Length == 2)
            {
                strTimeZone = szToken[1];
            }

            strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort,
                    HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_SETUPINFO));

            // auto_sync and dst are inserted unquoted as JSON booleans; the other values are
            // quoted strings taken as they are.
            strData = string.Format("{{\"auto_sync\": {0}, \"datefmt\": \"{1}\", \"dst\": {2}, \"timefmt\": \"{3}\", \"timesvr\": \"{4}\",\"tz\": \"{5}\"}}",
                strAutoSync, strDate, strDst, strTime, strTimeSvr, strTimeZone);

            if (false == HttpConnector.HttpInterfaceRun(
            new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_AIBRIDGE_DATETIME_SETUPINFO,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                bySendBuffer = Encoding.UTF8.GetBytes(strData),
                FormDataTable = null,
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST
            }, ref strRetData))
            {
                SendMessage(deviceInfo.IPADDR, strRetData, true);
                return;
            }

            // Reaching this line means both POSTs returned true.
            SendMessage(deviceInfo.IPADDR, "Time setup Success!", true);
        }
        /// <summary>
        /// Same two-step write as SetAiBridgeTime, but with the AI box commands; both methods must
        /// change together to keep the two device types in step.
        /// </summary>
        private void SetAiboxTime(LIST_DEVICEINFO deviceInfo)
        {
            String strRetData = "";


            // Hour 0..11 plus pm becomes 12..23; am keeps 0..11.
            int nHour = nPickHour;
            if (nPickHourSep == 1) nHour = nPickHour + 12;
            int nMin = nPickMin;

            String strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort,
                    HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_DATETIME_TIME));

            String strData = string.Format("{{\"datetime\": \"{0}-{1}-{2} {3}:{4}:00\" }}",
                nPickYear, nPickMon, nPIckDay, nHour, nMin);

            if (false == HttpConnector.HttpInterfaceRun(
            new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_DATETIME_TIME,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                bySendBuffer = Encoding.UTF8.GetBytes(strData),
                FormDataTable = null,
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST,
                nTimeOutTime = 3000
            }, ref strRetData))
            {
                SendMessage(deviceInfo.IPADDR, strRetData, true);
                return;
            }

            String strDate = "%Y/%m/%d";
            String strTime = "%H:%M:%S";
            String strTimeSvr = strTimeServer;
            String strTimeZone = "";

            String strAutoSync = "true";
            String strDst = "true";

            if (!bUseNTPSync) { strAutoSync = "false"; }
            if (!bDst) { strDst = "false"; }

            if (nDateFormat == 0)
            {
                strDate = "%Y/%m/%d";
            }
            else if (nDateFormat == 1)
            {
                strDate = "%m/%d/%Y";
            }
            else
            {
                strDate = "%d/%m/%Y";
            }

            if (nTimeformat == 0)
            {
                strTime = "%H:%M:%S";
            }
            else if (nTimeformat == 1)
            {
                strTime = "%l:%M:%S %p";
            }

            // A negative index means no zone was chosen, which leaves tz empty instead of indexing
            // the array.
            String[] szToken = nTimezoneIndex < 0 ? new String[0] : szTimezone[nTimezoneIndex].Split(new char[] { ' ' }, 2);
            if (szToken.Length == 2)
            {
                strTimeZone = szToken[1];
            }

            strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort,
                    HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_DATETIME_SETUPINFO));

            strData = string.Format("{{\"auto_sync\": {0}, \"datefmt\": \"{1}\", \"dst\": {2}, \"timefmt\": \"{3}\", \"timesvr\": \"{4}\",\"tz\": \"{5}\"}}",
                strAutoSync, strDate, strDst, strTime, strTimeSvr, strTimeZone);

            if (false == HttpConnector.HttpInterfaceRun(
            new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_DATETIME_SETUPINFO,
                strUri = strUri,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                bySendBuffer = Encoding.UTF8.GetBytes(strData),
                FormDataTable = null,
                httpConType = HTTP_CONTYPE.JSON,
                httpAuth = HTTP_AUTH.DIGEST
            }, ref strRetData))
            {
                // On failure the raw reply text is shown as the result for that address.
                SendMessage(deviceInfo.IPADDR, strRetData, true);
                return;
            }

            SendMessage(deviceInfo.IPADDR, "Time setup Success!", true);
        }

        /// <summary>
        /// Reports a line for one device address to the current status window. Worker threads can
        /// call it because the update is posted to the UI dispatcher.
        /// </summary>
        public void SendMessage(String strIP, String strMessage, bool bIsDone)
        {
            
             // m_statusView is read when the posted action runs, not when it is queued, so a
             // message raised during one run can land in a window opened after it.
             Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                if (m_statusView != null)
                {
                    m_statusView.SendMessage(strIP, strMessage, bIsDone);
                }
            }));
            
        }
    }
}
