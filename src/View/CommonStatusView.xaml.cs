/*
 * Runs one bulk HTTP operation (settings login, factory default, reboot or a plain GET) against a
 * set of checked devices and shows each device's progress in a list. SetDeviceList builds the rows
 * and keeps the device list. When the window loads, a coordinator thread starts one worker thread
 * per device, and each worker runs SettingInfoThreadRun. Results come back through SetStatus,
 * which updates the matching row on the UI thread and enables the confirm button once every row is
 * done. SetCurrentView and AIBoxFactiryDefaultOption must be called before SetDeviceList and
 * before the window loads, because they decide the port columns and the factory-default request
 * body.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DeviceManager.View
{
    /// <summary>
    /// One row of the status list. It has no change notification, so the view only picks up edits
    /// after SetStatus calls Items.Refresh.
    /// </summary>
    public class DeviceData
    {
        /// <summary>
        /// Starts false, so confirm stays disabled until this row receives a status with IsDone
        /// set.
        /// </summary>
        public bool bDone = false;

        /// <summary>
        /// Ports default to zero. Only the factory-reset view fills them from the device info.
        /// </summary>
        public DeviceData()
        {
            this.HttpPort = 0;
            this.RtspPort = 0;
        }

        public string DeviceIP { get; set; }

        public string CheckConnection { get; set; }

        public string UpdateState { get; set; }

        public int HttpPort { get; set; }
        public int RtspPort { get; set; }
    }

    public partial class CommonStatusView : Window
    {
        #region 전역 변수
        /// <summary>
        /// Bound as the ListView's ItemsSource. It is a plain List, so the view does not see
        /// changes until the items are refreshed.
        /// </summary>
        List<DeviceData> arrDeviceList = new List<DeviceData>();
        /// <summary>
        /// Fixed at construction. It picks the branch that SettingInfoThreadRun takes for every
        /// device.
        /// </summary>
        HTTP_GET_CGI httpRequirType;
        SUBVIEW CurrentView = SUBVIEW.NONE;
        /// <summary>
        /// Saved by SetDeviceList so Window_Loaded can start work for the same devices. It stays
        /// null if SetDeviceList was never called.
        /// </summary>
        List<LIST_DEVICEINFO> m_arrCheckedList;
        MainWindow mainWindow;
        /// <summary>
        /// These two strings go unquoted into the AI box factory-default JSON body, so they must be
        /// valid JSON literals such as "true" or "false".
        /// </summary>
        string m_FactoryDefault_ResetNetSet = "false";
        string m_FactoryDefault_RetsetStatic = "false";
        string strParam = "";
        #endregion


        #region 생성자
        public CommonStatusView(HTTP_GET_CGI _httpRequirType, MainWindow _mainWindow)
        {
            httpRequirType = _httpRequirType;
            mainWindow = _mainWindow;

            InitializeComponent();
        }
        #endregion

        #region 외부 호출 함수
        public void SetCurrentView(SUBVIEW _CurrentView)
        {
            CurrentView = _CurrentView;
        }
        #endregion

        #region 이벤트 함수
        /// <summary>
        /// Closes the window that hosts this view. The button becomes enabled once all rows are
        /// done, or through SetConfirmButton.
        /// </summary>
        private void Btn_SetupConfirm(object sender, RoutedEventArgs e)
        {
            Window _parent = Window.GetWindow(this);
            _parent.Close();
        }
        #endregion 

        #region 내부 함수

        /// <summary>
        /// Called from worker threads. BeginInvoke queues the work on the UI dispatcher and returns
        /// without waiting, so only the UI thread touches the rows and the button. Every row whose
        /// IP matches is updated. Completion is then checked across the whole list, so with an
        /// empty list the button is enabled. When IsDone is false, only the status text changes.
        /// </summary>
        public void SetStatus(string strIP, string strStatus, bool IsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(
            () =>
            {
                bool isDoneAll = true;

                foreach (DeviceData searchData in arrDeviceList)
                {
                    if (searchData.DeviceIP.Equals(strIP))
                    {
                        searchData.UpdateState = strStatus;

                        if (IsDone)
                            searchData.bDone = true;
                    }

                    // This check runs after any update to the row, so a row finished by this same
                    // call already counts as done.
                    if (searchData.bDone == false)
                        isDoneAll = false;
                }

                // This path only ever enables the button. Disabling it again takes
                // SetConfirmButton.
                if (isDoneAll)
                    btn_Corfirm.IsEnabled = true;

                DeviceList.Items.Refresh();
            }
            ));
        }

        /// <summary>
        /// Appends rows without clearing the list, so calling it twice duplicates every device. The
        /// connection column reads "Connected" when bCheckConnection is set and "Checking..."
        /// otherwise.
        /// </summary>
        public void SetDeviceList(List<LIST_DEVICEINFO> arrCheckedList)
        {
            if (CurrentView == SUBVIEW.FACTORYRESET)
            {
                // The port columns are widened only for factory reset. Other views keep the widths
                // set in markup, and their rows carry zero ports.
                LV_HeaderHttpPort.Width = 150;
                LV_HeaderRtspPort.Width = 150;
            }

            foreach (LIST_DEVICEINFO deviceInfo in arrCheckedList)
            {
                string strStatus = "Checking...";
                if (deviceInfo.bCheckConnection)
                    strStatus = "Connected";

                if (CurrentView == SUBVIEW.FACTORYRESET)
                {
                    arrDeviceList.Add(new DeviceData()
                    {
                        DeviceIP = deviceInfo.IPADDR,
                        CheckConnection = strStatus,
                        UpdateState = "preparing",
                        HttpPort = deviceInfo.nToHttpPort,
                        RtspPort = deviceInfo.nToRtspPort,
                    });
                }
                else
                {
                    arrDeviceList.Add(new DeviceData()
                    {
                        DeviceIP = deviceInfo.IPADDR,
                        CheckConnection = strStatus,
                        UpdateState = "preparing",
                    });
                }
            }

            m_arrCheckedList = arrCheckedList;
            // The list is assigned to ItemsSource only after all rows are added, so the view binds
            // once to the finished set.
            DeviceList.ItemsSource = arrDeviceList;
        }

        /// <summary>
        /// Stores the two values that SettingInfoThreadRun formats into the AI box and AI bridge
        /// factory-default body.
        /// </summary>
        public void AIBoxFactiryDefaultOption(string FactoryDefault_ResetNetSet, string FactoryDefault_RetsetStatic)
        {
            m_FactoryDefault_ResetNetSet = FactoryDefault_ResetNetSet;
            m_FactoryDefault_RetsetStatic = FactoryDefault_RetsetStatic;
        }


        /// <summary>
        /// Lets callers override the enabled state that SetStatus manages.
        /// </summary>
        public void SetConfirmButton(bool bEnable)
        {
            btn_Corfirm.IsEnabled = bEnable;
        }
        /// <summary>
        /// DragMove throws unless the left button is pressed, so the drag is limited to the left
        /// button.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Runs on one worker thread per device. The branch depends on the request type and on the
        /// device classification. Only the AI box and AI bridge branches report a result through
        /// SetStatus. The other branches hand the request to HttpConnector and leave the row as it
        /// was.
        /// </summary>
        public void SettingInfoThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            if (httpRequirType == HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET ||
                httpRequirType == HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET ||
                httpRequirType == HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN ||
                httpRequirType == HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET ||
                httpRequirType == HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN ||
                httpRequirType == HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN_FORSET
                )
            {
                // Elapsed time since the Unix epoch. The cast binds before the multiply, so
                // fractional seconds are dropped: 1000.75 seconds gives 1000, then 1000000.
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                JObject jsonMain = new JObject();
                jsonMain.Add("userid", mainWindow.GetAccountID(deviceInfo));
                jsonMain.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                jsonMain.Add("timestamp", (long)t.TotalSeconds * 1000);

                JObject jsonData = new JObject();
                jsonData.Add("login", jsonMain);

                string devIP = string.Format("{0}://{1}:{2}", DeviceManager.Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                HttpConnector.HttpDeviceInfo(httpRequirType, devIP, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.POST, jsonData.ToString(), "");
            }
            else if (httpRequirType == HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi)
            {
                // AI box and AI bridge both take this branch. DEVICETYPE then decides which of the
                // two factory-default APIs is used.
                if (deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX || deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)// aibox
                {
                    HTTP_GET_CGI apiType = HTTP_GET_CGI.SET_AIBOX_SETUP_FACTORIDEFAULT;

                    if (deviceInfo.DEVICETYPE == Define.DEVICE_TYPE_AIBRIDGE)
                        apiType = HTTP_GET_CGI.SET_AIBRIDGE_SETUP_FACTORIDEFAULT;

                    string strRespond = "";
                    string strUri = string.Format("{0}://{1}:{2}/{3}",
                        Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(apiType));


                    // The doubled braces are literal braces in string.Format. With "true" and
                    // "false" stored, the body is {"keep_network_db": true, "keep_log": false}.
                    string strPageContext = string.Format("{{\"keep_network_db\": {0}, \"keep_log\": {1}}}",
                        m_FactoryDefault_ResetNetSet, m_FactoryDefault_RetsetStatic);

                    // Sent as a UTF-8 JSON POST with digest authentication, and with no extra
                    // headers and no cookie.
                    HttpSenderModel httpSenderModel = new HttpSenderModel()
                    {
                        type = apiType,
                        strUri = strUri,
                        strID = mainWindow.GetAccountID(deviceInfo),
                        strPasswd = mainWindow.GetAccountPass(deviceInfo),
                        httpType = HTTP_TYPE.POST,
                        HeaderTable = null,
                        bySendBuffer = Encoding.UTF8.GetBytes(strPageContext),
                        httpConType = HTTP_CONTYPE.JSON,
                        httpAuth = HTTP_AUTH.DIGEST,
                        strCookie = null
                    };
                    // On failure, the response text becomes the row's status. Both outcomes mark
                    // the row done, so confirm can still be enabled after errors.
                    if (false == HttpConnector.HttpInterfaceRun(httpSenderModel, ref strRespond))
                        SetStatus(deviceInfo.IPADDR, strRespond, true);
                    else
                        SetStatus(deviceInfo.IPADDR, "Complete", true);
                }
                else if (deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.NVR)// nvr
                {
                    // Same epoch-milliseconds calculation as the login branch, but sent under the
                    // key "maxage".
                    TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                    JObject jsonMain = new JObject();
                    jsonMain.Add("userid", mainWindow.GetAccountID(deviceInfo));
                    jsonMain.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                    jsonMain.Add("maxage", (long)t.TotalSeconds * 1000);

                    JObject jsonData = new JObject();
                    jsonData.Add("login", jsonMain);

                    string devIP = string.Format("{0}://{1}:{2}", DeviceManager.Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    // Sends the factory-default login request type rather than httpRequirType,
                    // together with the device's stored session id.
                    HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN, devIP, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.POST, jsonData.ToString(), deviceInfo.strLoginISESSIONID);
                }
                else// nvr 최신모델
                {
                    // Any other device type gets a GET of the original request type, with no body
                    // and no session id.
                    string devIP = string.Format("{0}://{1}:{2}", DeviceManager.Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    HttpConnector.HttpDeviceInfo2(httpRequirType, devIP, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.GET, "", "");
                }
            }
            else if (httpRequirType == HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi)
            {
                if (deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX || deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)// aibox
                {
                    HTTP_GET_CGI apiType = HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT;

                    if (deviceInfo.DEVICETYPE == Define.DEVICE_TYPE_AIBRIDGE)
                        apiType = HTTP_GET_CGI.SET_AIBRIDGE_SETUP_REBOOT;

                    string strRespond = "";
                    string strUri = string.Format("{0}://{1}:{2}/{3}",
                        Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(apiType));

                    // Reboot uses a GET with no body. Otherwise it uses the same authentication
                    // and content type as the factory-default request.
                    HttpSenderModel httpSenderModel = new HttpSenderModel()
                    {
                        type = apiType,
                        strUri = strUri,
                        strID = mainWindow.GetAccountID(deviceInfo),
                        strPasswd = mainWindow.GetAccountPass(deviceInfo),
                        httpType = HTTP_TYPE.GET,
                        HeaderTable = null,
                        bySendBuffer = null,
                        httpConType = HTTP_CONTYPE.JSON,
                        httpAuth = HTTP_AUTH.DIGEST,
                        strCookie = null
                    };
                    if (false == HttpConnector.HttpInterfaceRun(httpSenderModel, ref strRespond))
                        SetStatus(deviceInfo.IPADDR, strRespond, true);
                    else
                        SetStatus(deviceInfo.IPADDR, "Complete", true);
                }
                else if (deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.NVR)// nvr
                {
                    TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                    JObject jsonMain = new JObject();
                    jsonMain.Add("userid", mainWindow.GetAccountID(deviceInfo));
                    jsonMain.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                    jsonMain.Add("maxage", (long)t.TotalSeconds * 1000);

                    JObject jsonData = new JObject();
                    jsonData.Add("login", jsonMain);

                    string devIP = string.Format("{0}://{1}:{2}", DeviceManager.Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN, devIP, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.POST, jsonData.ToString(), deviceInfo.strLoginISESSIONID);
                }
                else//nvr 최신모델
                {
                    string devIP = string.Format("{0}://{1}:{2}", DeviceManager.Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    HttpConnector.HttpDeviceInfo2(httpRequirType, devIP, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.GET, "", "");
                }
            }
            else
            {
                // Every request type not handled above becomes a bare GET to the device.
                string devIP = string.Format("{0}://{1}:{2}", DeviceManager.Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                HttpConnector.HttpDeviceInfo2(httpRequirType, devIP, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.GET, "", "");
            }
        }

        /// <summary>
        /// The coordinator runs on its own thread, so joining the workers does not block the UI
        /// thread. It reads m_arrCheckedList, so SetDeviceList must run before the window loads.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Threading.Thread MultiThread = new System.Threading.Thread(() => GetMultiThreadRun(m_arrCheckedList));
            MultiThread.Start();

        }

        /// <summary>
        /// Starts all device requests at once and waits for them. Nothing is reported when they
        /// finish; rows change only through SetStatus.
        /// </summary>
        public void GetMultiThreadRun(List<LIST_DEVICEINFO> arrCheckedList)
        {
            List<System.Threading.Thread> arrThreadList = new List<System.Threading.Thread>();

            foreach (LIST_DEVICEINFO deviceInfo in arrCheckedList)
            {
                // Since C# 5, each foreach iteration has its own loop variable, so each lambda
                // captures its own device. N devices means N dedicated threads, with no pooling.
                System.Threading.Thread httpConcurrentThread = new System.Threading.Thread(() => SettingInfoThreadRun(deviceInfo));
                httpConcurrentThread.Start();
                arrThreadList.Add(httpConcurrentThread);
            }

            // Blocks the coordinator thread until every worker thread has finished.
            arrThreadList.ForEach(p => p.Join());
        }

        /// <summary>
        /// Replaces the stored parameter string with the given value.
        /// </summary>
        public void SetParam(string _strParam)
        {
            strParam = _strParam;
        }
        #endregion
    }
}
