/*
 * Runs a firmware update window for a list of selected devices. It reads one firmware file into
 * memory on a background thread; when the start button is pressed, it starts one worker thread per
 * eligible device and shows each device's progress in a bound list. The caller must pass the file
 * path and name through SetFwEtcInfo, and the device list through SetFwList, before the window
 * loads, because loading and the update read those fields. FwUpdateThreadRun sorts devices by the
 * type byte vend[2] and by a model-name check, starts the matching per-type routine, then joins
 * all workers. Every worker takes a slot from a shared semaphore, so at most 15 devices are worked
 * on at once, and it must give the slot back on each exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeviceManager.Interface;
using Newtonsoft.Json.Linq;

namespace DeviceManager.View
{
    public partial class MultiThreadStatusView : Window
    {

        /// <summary>
        /// Whole firmware image, filled once by FileLoadThreadRun and then read by every worker
        /// thread, which copy slices from it or hand it whole to the upload call.
        /// </summary>
        byte[] m_FirmwarefileByte;
        /// <summary>
        /// Full path handed in by SetFwEtcInfo; it is read only when the file is loaded.
        /// </summary>
        string m_strFullfileName;
        /// <summary>
        /// Bare file name. Its text before the first dot is compared with each device's software
        /// version to decide whether the file fits, and the name is also sent as the multipart file
        /// name.
        /// </summary>
        string m_strfileName;

        /// <summary>
        /// Static, so it is shared by every instance of this window; the constructor replaces it
        /// with a fresh one each time a window is created. Workers block in WaitOne while all slots
        /// are taken.
        /// </summary>
        private static Semaphore _resourcePool;
        /// <summary>
        /// Slot count for the semaphore: with 40 devices selected, 40 threads start, but only 15
        /// run their update at a time while the rest wait.
        /// </summary>
        private static int _maximumThreads = 15;

        /// <summary>
        /// Rows shown in FwUpdateList, one per non-null device, matched by IP in SetStatus.
        /// </summary>
        List<FwDeviceData> arrFwDeviceList = new List<FwDeviceData>();
        /// <summary>
        /// Supplies logging and the account ID and password for each device.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Device list as handed in, walked by FwUpdateThreadRun to pick the devices to update.
        /// </summary>
        List<LIST_DEVICEINFO> m_arrCheckedList;

        /// <summary>
        /// Takes the application's main window, which must be a MainWindow or the cast throws, and
        /// resets the shared semaphore to 15 free slots.
        /// </summary>
        public MultiThreadStatusView()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;
            _resourcePool = new Semaphore(_maximumThreads, _maximumThreads);
        }

        /// <summary>
        /// Starts file loading off the UI thread once the window is shown, so reading a large file
        /// does not freeze the window.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // load file
            Thread thread = new Thread(() => { FileLoadThreadRun(); });
            thread.Start();
        }

        /// <summary>
        /// Reads the firmware file into memory and drives the two buttons. Both are disabled while
        /// reading. On success both are enabled again; on an IO or access error only the confirm
        /// button is, so an update cannot be started without file bytes.
        /// </summary>
        private void FileLoadThreadRun()
        {
            // BeginInvoke queues the UI change and returns at once, since controls may be touched
            // only on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                FileLoadStaus.Text = "Wait - Loading file";
                btn_Corfirm.IsEnabled = false;
                btn_StartFirmwareUpdate.IsEnabled = false;
            }));

            try
            {
                // ReadAllBytes loads the whole file in one call; the chunked uploads later slice
                // from this array.
                m_FirmwarefileByte = System.IO.File.ReadAllBytes(m_strFullfileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The exception message is shown as the load status.
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    FileLoadStaus.Text = ex.Message;
                    btn_Corfirm.IsEnabled = true;
                }));
                // m_FirmwarefileByte stays unset on this path, and the start button stays
                // disabled.
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                FileLoadStaus.Text = "Firmware Update Ready";
                btn_Corfirm.IsEnabled = true;
                btn_StartFirmwareUpdate.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Closes this window; GetWindow(this) returns the window itself.
        /// </summary>
        private void Btn_FwConfirm(object sender, RoutedEventArgs e) {
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Disables both buttons before starting the worker, so the update cannot be started twice
        /// or the window closed while it runs. The confirm button is enabled again by the workers
        /// and by FwUpdateThreadRun once all of them have ended.
        /// </summary>
        private void Btn_FwUpdateBegin(object sender, RoutedEventArgs e) {
            btn_Corfirm.IsEnabled = false;
            btn_StartFirmwareUpdate.IsEnabled = false;
            FileLoadStaus.Text = "Firmware Updating....";
            Thread thread = new Thread(() => { FwUpdateThreadRun(); });
            thread.Start();
        }

        /// <summary>
        /// Dispatches the update per device and waits for all workers. NVR devices go straight to
        /// FwUpdateDVRDeviceThreadRun with no version check. Other devices without a software
        /// version are marked passed. CAMERA, AIBOX and AIBRIDGE devices need the model part of
        /// their version to equal the file's model part before their worker starts. Devices of any
        /// other type get no status change and stay at preparing.
        /// </summary>
        public void FwUpdateThreadRun()
        {
            // Splits the file name at dots; only element 0, the part before the first dot, is
            // used. For a file named ABC.1.2.bin that part is ABC.
            string[] parsingText = m_strfileName.Split('.');
            if (parsingText.Length == 0)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", "", "The file name of the selected file is invalid.");
                return;
            }

            // Collects every started worker so that all of them can be joined below.
            List<Thread> threadJobList = new List<Thread>();

            foreach (LIST_DEVICEINFO deviceInfo in m_arrCheckedList)
            {
                // vend[2] carries the device type byte, compared against the
                // Model.Define.DEVICE_TYPE values.
                if (deviceInfo.mDeviceData.vend[2] == (byte)Model.Define.DEVICE_TYPE.NVR)
                {
                    // The lambda captures the loop variable; foreach gives each iteration its own
                    // variable, so each thread gets its own device.
                    Thread threadJob = new Thread(() => { FwUpdateDVRDeviceThreadRun(deviceInfo); });
                    threadJob.Start();
                    threadJobList.Add(threadJob);
                    continue;
                }
                else
                {
                    // A null SWVer only matters for the non-NVR types, whose model check needs it.
                    if (deviceInfo.SWVer == null)
                    {
                        // These devices are skipped and no worker starts for them.
                        SetStatus(deviceInfo.IPADDR, "Pass[Not Model Version]");
                        continue;
                    }
                }


                // CAMERA, AIBOX and AIBRIDGE go through the same check and differ only in the
                // worker they start. With SWVer ABC.1.0 and file ABC.1.2.bin both sides give ABC,
                // so the worker starts; SWVer XYZ.1.0 gives a mismatch message naming both models.
                if (deviceInfo.mDeviceData.vend[2] == (byte)Model.Define.DEVICE_TYPE.CAMERA)
                {
                    string[] strModelArr = deviceInfo.SWVer.Split('.');
                    if (strModelArr.Length == 0)
                    {
                        SetStatus(deviceInfo.IPADDR, "No sw version information for the selected device.");
                        mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", deviceInfo.IPADDR, "No sw version information for the selected device.");
                    }
                    else if (!strModelArr[0].Equals(parsingText[0]))
                    {
                        // A mismatch is both shown in the row and logged, and no worker is
                        // started.
                        SetStatus(deviceInfo.IPADDR, string.Format("The model name[{0}] of the file and the model name[{1}] of the device are different.",parsingText[0],strModelArr[0]));
                        mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", deviceInfo.IPADDR,string.Format("The model name[{0}] of the file and the model name[{1}] of the device are different.", parsingText[0], strModelArr[0]));
                    }
                    else
                    {
                        // CAMERA devices use the session-cookie login and single-request upload of
                        // FwUpdateDeviceThreadRun.
                        Thread threadJob = new Thread(() => { FwUpdateDeviceThreadRun(deviceInfo); });
                        threadJob.Start();
                        threadJobList.Add(threadJob);
                    }
                }
                else if (deviceInfo.mDeviceData.vend[2] == (byte)Model.Define.DEVICE_TYPE.AIBOX)
                {
                    string[] strModelArr = deviceInfo.SWVer.Split('.');
                    if (strModelArr.Length == 0)
                    {
                        SetStatus(deviceInfo.IPADDR, "No sw version information for the selected device.");
                        mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", deviceInfo.IPADDR, "No sw version information for the selected device.");
                    }
                    else if (!strModelArr[0].Equals(parsingText[0]))
                    {
                        SetStatus(deviceInfo.IPADDR, string.Format("The model name[{0}] of the file and the model name[{1}] of the device are different.", parsingText[0], strModelArr[0]));
                        mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", deviceInfo.IPADDR, string.Format("The model name[{0}] of the file and the model name[{1}] of the device are different.", parsingText[0], strModelArr[0]));
                    }
                    else
                    {
                        // AIBOX devices use the token-based chunked upload.
                        Thread threadJob = new Thread(() => { AiboxFwUpdateThreadRun(deviceInfo); });
                        threadJob.Start();
                        threadJobList.Add(threadJob);
                    }
                }
                else if (deviceInfo.mDeviceData.vend[2] == (byte)Model.Define.DEVICE_TYPE.AIBRIDGE)
                {
                    string[] strModelArr = deviceInfo.SWVer.Split('.');
                    if (strModelArr.Length == 0)
                    {
                        SetStatus(deviceInfo.IPADDR, "No sw version information for the selected device.");
                        mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", deviceInfo.IPADDR, "No sw version information for the selected device.");
                    }
                    else if (!strModelArr[0].Equals(parsingText[0]))
                    {
                        SetStatus(deviceInfo.IPADDR, string.Format("The model name[{0}] of the file and the model name[{1}] of the device are different.", parsingText[0], strModelArr[0]));
                        mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", deviceInfo.IPADDR, string.Format("The model name[{0}] of the file and the model name[{1}] of the device are different.", parsingText[0], strModelArr[0]));
                    }
                    else
                    {
                        // AIBRIDGE devices use the same chunked sequence as AIBOX, against their
                        // own endpoints.
                        Thread threadJob = new Thread(() => { AiBridgeFwUpdateThreadRun(deviceInfo); });
                        threadJob.Start();
                        threadJobList.Add(threadJob);
                    }
                }
            }

            // Join blocks this background thread, not the UI, until every worker has returned,
            // including workers still waiting on the semaphore.
            for (int loop = 0; loop < threadJobList.Count; loop++)
            {
                threadJobList[loop].Join();
            }

            // Enables closing once all workers are done; workers also enable the button as they
            // finish, so it may come on earlier.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                btn_Corfirm.IsEnabled = true;
            }));

        }

        /// <summary>
        /// Updates one AIBRIDGE device in five HTTP steps, all with digest auth. A ready POST
        /// announces the file size and returns a token and expiry; chunked multipart uploads carry
        /// those values as headers; a run POST starts the update; a progress endpoint is polled
        /// once a second; a reboot GET ends it. Any failed step writes a status and returns, and
        /// every return releases the semaphore slot taken at the start, or later workers would wait
        /// forever.
        /// </summary>
        public void AiBridgeFwUpdateThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            // Blocks until one of the 15 slots is free.
            _resourcePool.WaitOne();
            mainWindow.LogView(LOGLEVEL.ERROR, "FWUpdate", deviceInfo.IPADDR, string.Format("FWUpdate Enters Thread {0}", deviceInfo.IPADDR));
            SetStatus(deviceInfo.IPADDR, "Updating firmware.");
            string uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_READY));
            string strReceiveBody = "";
            // Doubled braces in the format string give literal braces, so a 2621440-byte file
            // gives {"filesize": 2621440}.
            string body1 = string.Format("{{\"filesize\": {0}}}", m_FirmwarefileByte.Length);

            // One sender model per step and one header dictionary, which is cleared and refilled
            // before each use.
            Model.HttpSenderModel senderModel = new Model.HttpSenderModel();
            Dictionary<string, string> httpHeader = new Dictionary<string, string>();

            // firmware update ready
            //{'filesize' : <파일크기>}

            senderModel.type = HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_READY;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.POST;
            senderModel.HeaderTable = null;
            senderModel.bySendBuffer = Encoding.UTF8.GetBytes(body1);
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;

            // HttpInterfaceRun fills strReceiveBody by reference; on later failures that text is
            // shown as the row status.
            bool bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, "Firmware Update Ready Fail!");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update ready failed.";
                }));
                _resourcePool.Release();
                return;
            }

            
            // A null result from TryParse counts as a failed ready step.
            JObject firmwareUpdateJson = MainWindow.TryParse(strReceiveBody);
            if (firmwareUpdateJson == null)
            {
                SetStatus(deviceInfo.IPADDR, "Firmware Update Ready Fail - The json data received is invalid.");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update ready failed.";
                }));
                _resourcePool.Release();
                return;
            }

            // The token and expiry from the ready reply are required for every upload chunk and
            // for the run request.
            JToken expires = firmwareUpdateJson["expires"];
            JToken token = firmwareUpdateJson["token"];
            if (expires == null || token == null)
            {
                SetStatus(deviceInfo.IPADDR, "Firmware Update Ready Fail - There are no Expires,Token of Json data");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update ready failed.";
                }));
                _resourcePool.Release();
                return;
            }

            // The file goes out in pieces of at most 1048576 bytes. For 2621440 bytes the loop
            // sends 0-1048575, 1048576-2097151 and 2097152-2621439, the last piece being 524288
            // bytes. A zero-length file skips the loop and goes straight to the run step.
            int fileTotalSize = m_FirmwarefileByte.Length;
            int temp_size = fileTotalSize;
            int start = 0;
            int send_size = 0;
            int one_send_max_size = 1048576;
            // Reused for every full-size chunk.
            byte[] tempByteArr = new byte[one_send_max_size];
            while (temp_size > 0)
            {
                if (temp_size > one_send_max_size)
                {
                    send_size = one_send_max_size;
                }
                else
                {
                    // The last chunk gets an array of its exact size, so the buffer handed over as
                    // the body is exactly as long as the remaining bytes.
                    tempByteArr = new byte[temp_size];
                    send_size = temp_size;
                }

                // Copies send_size bytes, starting at file offset start, into the chunk buffer.
                Buffer.BlockCopy(m_FirmwarefileByte, start, tempByteArr, 0, send_size);

                // firmware update upload
                httpHeader.Clear();

                httpHeader.Add("X-Auth-Token", token.ToString());
                httpHeader.Add("X-Auth-Expires", expires.ToString());

                // Content-Range uses an inclusive end offset, hence start + send_size - 1, with
                // the total size after the slash.
                string content_range_value = string.Format("bytes {0}-{1}/{2}", start, start + send_size - 1, fileTotalSize);
                httpHeader.Add("Content-Range", content_range_value);
                Console.WriteLine(content_range_value);

                // The percentage is shown before each chunk is sent and is taken from the chunk's
                // start offset. For the 2621440-byte example it shows 0%, 40% and 80%; the format
                // 0. rounds to a whole number.
                double precent = ((double)start + 1) / fileTotalSize * 100;
                SetStatus(deviceInfo.IPADDR, string.Format("Firmware Uploading - {0:0.}%", precent));

                uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_UPLOAD));
                // The form fields name and filename describe the multipart part holding the chunk.
                Dictionary<string, string> formData = new Dictionary<string, string>();
                formData.Add("name", "file");
                formData.Add("filename", m_strfileName);

                // A fresh sender model per chunk, carrying the token headers, the chunk bytes and
                // the form fields.
                senderModel = new Model.HttpSenderModel();
                senderModel.type = HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_UPLOAD;
                senderModel.strUri = uri;
                senderModel.strID = mainWindow.GetAccountID(deviceInfo);
                senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
                senderModel.httpType = HTTP_TYPE.POST;
                senderModel.HeaderTable = httpHeader;
                senderModel.bySendBuffer = tempByteArr;
                senderModel.FormDataTable = formData;
                senderModel.httpConType = HTTP_CONTYPE.MULTIPART;
                senderModel.httpAuth = HTTP_AUTH.DIGEST;
                senderModel.strCookie = null;

                // A failed chunk stops the loop; start and temp_size are advanced only after a
                // successful send.
                bRet = HttpConnector.HttpInterfaceRun(senderModel,ref strReceiveBody);
                if(!bRet)
                {
                    break;
                }

                start += send_size;
                temp_size -= send_size;
            }

            // On an upload failure the reply text becomes the row status and no run request is
            // sent.
            if(!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // firmware update run
            /*
             *  X-Auth-Token=<token>
                X-Auth-Expires=<expires>
             */
            httpHeader.Clear();
            // The run request carries the same token and expiry headers and no body.
            httpHeader.Add("X-Auth-Token", token.ToString());
            httpHeader.Add("X-Auth-Expires", expires.ToString());

            uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_RUN));

            senderModel = new Model.HttpSenderModel();
            senderModel.type = HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_RUN;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.POST;
            senderModel.HeaderTable = httpHeader;
            senderModel.bySendBuffer = null;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;

            bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // progress check
            uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_PROGRESS));

            // Progress polls use a 10-second timeout per request.
            senderModel = new Model.HttpSenderModel();
            senderModel.type = HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_PROGRESS;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.GET;
            senderModel.HeaderTable = null;
            senderModel.bySendBuffer = null;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;
            senderModel.nTimeOutTime = 10000;

            // A reply that fails or is not JSON uses up one try and is retried at once without
            // sleeping; after 10 retries, the 11th such reply ends polling with bRet false. Good
            // replies do not restore the count, so failures add up over the whole poll.
            int nTry = 10;
            // Cycles from 0 to 3, so the status shows one to four dots, changing each second.
            int nProgressDotCount = 0;
            while (true)
            {

                bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
                firmwareUpdateJson = bRet ? MainWindow.TryParse(strReceiveBody) : null;
                // After this line bRet is true only when a JSON object came back.
                bRet = firmwareUpdateJson != null; // an answer that is not JSON (e.g. while the device restarts) is tried again

                if(!bRet)
                {
                    if (nTry <= 0)
                        break;

                    nTry--;
                    Console.WriteLine("Try!");

                    continue;
                }

                // A reply without a progress field ends polling with bRet still true, so the
                // reboot step follows.
                JToken progress = firmwareUpdateJson["progress"];
                if (progress == null)
                    break;
                int nprogress = progress.ToObject<int>();
                // 200 ends polling and leads to the reboot step, values above 200 are treated as
                // failure, and anything below keeps polling.
                if (nprogress == 200)
                    break;

                if(nprogress > 200)
                {
                    SetStatus(deviceInfo.IPADDR, "Fail !!");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update failed.";
                    }));
                    _resourcePool.Release();
                    return;
                }


                // Builds 1 + nProgressDotCount dots; a count of 2 gives three dots.
                string proDotStr = ".";
                for (int loop = 0  ; loop < nProgressDotCount ; loop++ )
                {
                    proDotStr += ".";
                }
                SetStatus(deviceInfo.IPADDR, string.Format("Firmware Updating{0}", proDotStr));
                nProgressDotCount++;
                if (nProgressDotCount > 3)
                    nProgressDotCount = 0;

                // One poll per second after a readable reply below 200.
                Thread.Sleep(1000);
            }

            // Reached with bRet false only after the retry count ran out.
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }


            // reboot
            uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_SETUP_REBOOT));

            // Reboot request, sent only after progress reached 200 or the progress field was
            // missing.
            senderModel = new Model.HttpSenderModel();
            senderModel.type = HTTP_GET_CGI.SET_AIBRIDGE_SETUP_REBOOT;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.GET;
            senderModel.HeaderTable = null;
            senderModel.bySendBuffer = null;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;

            bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // The window-wide text reflects whichever worker wrote last, since every worker sets
            // it.
            SetStatus(deviceInfo.IPADDR, "Firmware Update Complete");
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                btn_Corfirm.IsEnabled = true;
                FileLoadStaus.Text = "Firmware update complete.";
            }));
            // Releases the slot taken at entry, letting a waiting worker start.
            _resourcePool.Release();
        }

        /// <summary>
        /// Runs the same five-step sequence as AiBridgeFwUpdateThreadRun against the AIBOX
        /// endpoints; its progress loop shows the numeric percentage instead of dots. Each return
        /// below releases the slot taken at entry exactly once.
        /// </summary>
        public void AiboxFwUpdateThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            // Waits for a free slot.
            _resourcePool.WaitOne();
            mainWindow.LogView(LOGLEVEL.ERROR, "FWUpdate", deviceInfo.IPADDR, string.Format("FWUpdate Enters Thread {0}", deviceInfo.IPADDR));
            SetStatus(deviceInfo.IPADDR, "Updating firmware.");
            string uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_READY));
            string strReceiveBody = "";
            // Announces the total byte count before the upload.
            string body1 = string.Format("{{\"filesize\": {0}}}", m_FirmwarefileByte.Length);

            Model.HttpSenderModel senderModel = new Model.HttpSenderModel();
            Dictionary<string, string> httpHeader = new Dictionary<string, string>();

            // firmware update ready
            //{'filesize' : <파일크기>}

            senderModel.type = HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_READY;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.POST;
            senderModel.HeaderTable = null;
            senderModel.bySendBuffer = Encoding.UTF8.GetBytes(body1);
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;

            bool bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, "Firmware Update Ready Fail!");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update ready failed.";
                }));
                _resourcePool.Release();
                return;
            }


            // The ready reply must parse and must hold token and expires, which are checked next.
            JObject firmwareUpdateJson = MainWindow.TryParse(strReceiveBody);
            if (firmwareUpdateJson == null)
            {
                SetStatus(deviceInfo.IPADDR, "Firmware Update Ready Fail - The json data received is invalid.");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update ready failed.";
                }));
                _resourcePool.Release();
                return;
            }

            JToken expires = firmwareUpdateJson["expires"];
            JToken token = firmwareUpdateJson["token"];
            if (expires == null || token == null)
            {
                SetStatus(deviceInfo.IPADDR, "Firmware Update Ready Fail - There are no Expires,Token of Json data");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update ready failed.";
                }));
                _resourcePool.Release();
                return;
            }

            // Same 1048576-byte chunking and Content-Range scheme as the AIBRIDGE routine.
            int fileTotalSize = m_FirmwarefileByte.Length;
            int temp_size = fileTotalSize;
            int start = 0;
            int send_size = 0;
            int one_send_max_size = 1048576;
            byte[] tempByteArr = new byte[one_send_max_size];
            while (temp_size > 0)
            {
                if (temp_size > one_send_max_size)
                {
                    send_size = one_send_max_size;
                }
                else
                {
                    // The last chunk gets an exact-size array.
                    tempByteArr = new byte[temp_size];
                    send_size = temp_size;
                }

                Buffer.BlockCopy(m_FirmwarefileByte, start, tempByteArr, 0, send_size);

                // firmware update upload
                httpHeader.Clear();

                httpHeader.Add("X-Auth-Token", token.ToString());
                httpHeader.Add("X-Auth-Expires", expires.ToString());

                string content_range_value = string.Format("bytes {0}-{1}/{2}", start, start + send_size - 1, fileTotalSize);
                httpHeader.Add("Content-Range", content_range_value);
                Console.WriteLine(content_range_value);

                // Progress percentage from the chunk's start offset, rounded to a whole percent.
                double precent = ((double)start + 1) / fileTotalSize * 100;
                SetStatus(deviceInfo.IPADDR, string.Format("Firmware Uploading - {0:0.}%", precent));

                uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_UPLOAD));
                Dictionary<string, string> formData = new Dictionary<string, string>();
                formData.Add("name", "file");
                formData.Add("filename", m_strfileName);

                senderModel = new Model.HttpSenderModel();
                senderModel.type = HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_UPLOAD;
                senderModel.strUri = uri;
                senderModel.strID = mainWindow.GetAccountID(deviceInfo);
                senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
                senderModel.httpType = HTTP_TYPE.POST;
                senderModel.HeaderTable = httpHeader;
                senderModel.bySendBuffer = tempByteArr;
                senderModel.FormDataTable = formData;
                senderModel.httpConType = HTTP_CONTYPE.MULTIPART;
                senderModel.httpAuth = HTTP_AUTH.DIGEST;
                senderModel.strCookie = null;

                // Stops uploading at the first failed chunk; the failure is reported after the
                // loop.
                bRet = HttpConnector.HttpInterfaceRun(senderModel,ref strReceiveBody);
                if(!bRet)
                {
                    break;
                }

                start += send_size;
                temp_size -= send_size;
            }

            if(!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // firmware update run
            /*
             *  X-Auth-Token=<token>
                X-Auth-Expires=<expires>
             */
            httpHeader.Clear();
            httpHeader.Add("X-Auth-Token", token.ToString());
            httpHeader.Add("X-Auth-Expires", expires.ToString());

            uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_RUN));

            senderModel = new Model.HttpSenderModel();
            senderModel.type = HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_RUN;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.POST;
            senderModel.HeaderTable = httpHeader;
            senderModel.bySendBuffer = null;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;

            bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // progress check
            uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_PROGRESS));

            senderModel = new Model.HttpSenderModel();
            senderModel.type = HTTP_GET_CGI.SET_AIBOX_FIRMWAREUPDATE_PROGRESS;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.GET;
            senderModel.HeaderTable = null;
            senderModel.bySendBuffer = null;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;
            senderModel.nTimeOutTime = 10000;

            // Up to 10 immediate retries on failed or non-JSON replies over the whole poll, as in
            // the AIBRIDGE routine.
            int nTry = 10;
            while (true)
            {

                // A transport failure and an unparsable reply both count against the retry limit.
                bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
                firmwareUpdateJson = bRet ? MainWindow.TryParse(strReceiveBody) : null;
                bRet = firmwareUpdateJson != null; // an answer that is not JSON (e.g. while the device restarts) is tried again

                if(!bRet)
                {
                    if (nTry <= 0)
                        break;

                    nTry--;
                    Console.WriteLine("Try!");

                    continue;
                }

                // A missing progress field ends polling as if the update were done.
                JToken progress = firmwareUpdateJson["progress"];
                if (progress == null)
                    break;
                int nprogress = progress.ToObject<int>();
                // 200 ends polling successfully; above 200 is treated as failure.
                if (nprogress == 200)
                    break;

                if(nprogress > 200)
                {
                    SetStatus(deviceInfo.IPADDR, "Fail !!");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update failed.";
                    }));
                    _resourcePool.Release();
                    return;
                }
                // Values below 200 are shown as a percentage; 45 gives Firmware Updating - 45%.
                SetStatus(deviceInfo.IPADDR, string.Format("Firmware Updating - {0}%", nprogress));
                Thread.Sleep(1000);
            }

            // Only the exhausted retry count leaves bRet false here.
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }


            // reboot
            uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT));

            senderModel = new Model.HttpSenderModel();
            senderModel.type = HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT;
            senderModel.strUri = uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.GET;
            senderModel.HeaderTable = null;
            senderModel.bySendBuffer = null;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.httpAuth = HTTP_AUTH.DIGEST;
            senderModel.strCookie = null;

            bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // Marks this device done; the reboot reply body is not inspected.
            SetStatus(deviceInfo.IPADDR, "Firmware Update Complete");
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                btn_Corfirm.IsEnabled = true;
                FileLoadStaus.Text = "Firmware update complete.";
            }));
            _resourcePool.Release();
        }


        /// <summary>
        /// Stores the file path for loading, and the bare name for the model check and upload. It
        /// must be called before the window loads.
        /// </summary>
        public void SetFwEtcInfo(string strfileFullName, string strfileName)
        {
            this.m_strFullfileName = strfileFullName;
            this.m_strfileName = strfileName;
        }

        /// <summary>
        /// Handles NVR devices: builds a JSON login body, posts it through HttpDeviceInfo2 with the
        /// device's stored ISESSIONID, then frees its slot. This routine ends after that call.
        /// </summary>
        public void FwUpdateDVRDeviceThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            _resourcePool.WaitOne();
            mainWindow.LogView(LOGLEVEL.ERROR, "FWUpdate", deviceInfo.IPADDR, string.Format("FWUpdate Enters Thread {0}", deviceInfo.IPADDR));
            SetStatus(deviceInfo.IPADDR, "Updating firmware.");

            /*
             {"login":{"userid":<userid>,"passwd":<passwd>,"maxage":<auth_max_age(ms)>}}
             */

            TimeSpan timespan = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Builds {"login":{"userid":...,"passwd":...,"maxage":...}}.
            JObject loginContent = new JObject();
            loginContent.Add("userid", mainWindow.GetAccountID(deviceInfo));
            loginContent.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
            // maxage is the current time in whole seconds since the Unix epoch times 1000; the
            // cast drops the fraction before multiplying, so the value always ends in 000.
            loginContent.Add("maxage", (long)timespan.TotalSeconds * 1000);

            JObject loginJson = new JObject();
            loginJson.Add("login", loginContent);

            // Base URI without a path; HttpDeviceInfo2 receives the request kind separately.
            string Uri = string.Format("{0}://{1}:{2}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_DVR_FIRMWARE_UPGRADE_LOGIN, Uri, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.POST, loginJson.ToString(), deviceInfo.strLoginISESSIONID);
            // No status is written after the login, so the row keeps Updating firmware.
            _resourcePool.Release();

        }


        /// <summary>
        /// Updates one CAMERA device. It logs in to get an ISESSIONID cookie and uploads the whole
        /// file in one request to /upload. It then takes the stored path from the reply's file0,
        /// starts the update with a PUT naming that path, and polls a check endpoint each second
        /// until it reports a reboot request, a failure or the time limit. Every path out of the
        /// method releases the semaphore slot once.
        /// </summary>
        public void FwUpdateDeviceThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            // Blocks until a slot is free.
            _resourcePool.WaitOne();
            mainWindow.LogView(LOGLEVEL.ERROR, "FWUpdate", deviceInfo.IPADDR, string.Format("FWUpdate Enters Thread {0}", deviceInfo.IPADDR));
            SetStatus(deviceInfo.IPADDR, "Updating firmware.");

            /*
             {"login":{"userid":<userid>,"passwd":<passwd>,"timestamp":<auth_max_age(ms)>}}
             */

            TimeSpan timespan = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            JObject loginContent = new JObject();
            loginContent.Add("userid", mainWindow.GetAccountID(deviceInfo));
            loginContent.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
            // Same login shape as the NVR routine, but under the key timestamp, again the current
            // Unix time in whole seconds times 1000.
            loginContent.Add("timestamp", (long)timespan.TotalSeconds * 1000);

            JObject loginJson = new JObject();
            loginJson.Add("login", loginContent);

            string strReceiveBody = "";
            // The login path sits under /cgi-bin/, unlike the later endpoints.
            string Uri = string.Format("{0}://{1}:{2}/cgi-bin/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN));
            Model.HttpSenderModel senderModel = new Model.HttpSenderModel();
            senderModel.type = HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN;
            senderModel.strUri = Uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.POST;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.bySendBuffer = System.Text.Encoding.UTF8.GetBytes(loginJson.ToString());
            // A failed login shows the reply text and ends work on this device.
            bool bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            try
            {
                // JObject.Parse throws on text that is not a JSON object; the catch turns that
                // into a FAIL row.
                loginJson = JObject.Parse(strReceiveBody);
            }
            catch
            {
                SetStatus(deviceInfo.IPADDR, "FAIL");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update failed.";
                }));
                _resourcePool.Release();
                return;
            }

            // Login counts as successful only with message exactly Success and status 200; a
            // missing field also counts as failure.
            JToken message = loginJson["message"];
            JToken status = loginJson["status"];

            if (message == null || status == null || !message.ToString().Equals("Success") || status.ToObject<int>() != 200)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "IPSETUP", deviceInfo.IPADDR, "Login process failed for camera setup");
                SetStatus(deviceInfo.IPADDR, "FAIL");
                _resourcePool.Release();
                return;
            }

            // The session ID is taken from data.login.ISESSIONID when present; otherwise the value
            // already stored on the device entry is kept and used for the cookie.
            if (loginJson["data"] != null && loginJson["data"]["login"] != null && loginJson["data"]["login"]["ISESSIONID"] != null)
            {
                deviceInfo.strLoginISESSIONID = loginJson["data"]["login"]["ISESSIONID"].ToString();
            }

            // Cookie sent with the upload, run, check and reboot requests.
            string strCookie = string.Format("ISESSIONID={0}", deviceInfo.strLoginISESSIONID);

            // firmwareupload
            Uri = string.Format("{0}://{1}:{2}/upload", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

            // Sends the whole file in one request with basic auth; a reply beginning with FAIL :
            // signals failure.
            strReceiveBody = HttpConnector.FirmwareUpdate(Uri, mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), true, m_FirmwarefileByte, m_strfileName, strCookie , HTTP_AUTH.BASIC);
            if (strReceiveBody.StartsWith("FAIL : "))
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // Path on the device where the upload landed, read from file0 and passed to the run
            // request.
            string firmwarePath = "";
            try
            {
                loginJson = JObject.Parse(strReceiveBody);
                if (loginJson["file0"] != null)
                {
                    firmwarePath = loginJson["file0"].ToString();
                }
                else
                {
                    SetStatus(deviceInfo.IPADDR, "FAIL");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update failed.";
                    }));
                    _resourcePool.Release();
                    return;
                }
            }
            catch
            {
                SetStatus(deviceInfo.IPADDR, "FAIL");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update failed.";
                }));
                _resourcePool.Release();
                return;
            }

            // Doubled braces become literal braces, so the path /tmp/fw.bin gives
            // {"firmware":{"filepath":"/tmp/fw.bin"}}.
            string firmwareBody = string.Format("{{\"firmware\":{{\"filepath\":\"{0}\"}}}}", firmwarePath);

            // do firmware update.
            Uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_CAMERA_FIRMWAREUPDATE_RUN));

            // Run request: a PUT with the JSON body and the session cookie.
            senderModel = new Model.HttpSenderModel();
            senderModel.strUri = Uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.PUT;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.bySendBuffer = System.Text.Encoding.UTF8.GetBytes(firmwareBody);
            senderModel.strCookie = strCookie;

            bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
            if (!bRet)
            {
                SetStatus(deviceInfo.IPADDR, strReceiveBody);
                _resourcePool.Release();
                return;
            }

            // The run reply only has to parse as JSON; its contents are not checked.
            try
            {
                loginJson = JObject.Parse(strReceiveBody);
            }
            catch
            {
                SetStatus(deviceInfo.IPADDR, "FAIL");
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "Firmware update failed.";
                }));
                _resourcePool.Release();
                return;
            }

            // check
            Uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_CAMERA_FIRMWAREUPDATE_CHECK));

            // The check request is built once and sent again on each poll.
            senderModel = new Model.HttpSenderModel();
            senderModel.strUri = Uri;
            senderModel.strID = mainWindow.GetAccountID(deviceInfo);
            senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
            senderModel.httpType = HTTP_TYPE.PUT;
            senderModel.httpConType = HTTP_CONTYPE.JSON;
            senderModel.strCookie = strCookie;
            // Counts polls whose type is not 7, for the limit below.
            int nRepeatCount = 0;

            // Each pass polls, requires message Success and status 200, treats state 1 as failure,
            // requires a type, and reboots on type 7. Every exit is a break, so the exit log and
            // semaphore release after the loop always run.
            while (true)
            {

                bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
                if (!bRet)
                {
                    SetStatus(deviceInfo.IPADDR, strReceiveBody);
                    break;
                }

                try
                {
                    loginJson = JObject.Parse(strReceiveBody);
                }
                catch
                {
                    SetStatus(deviceInfo.IPADDR, "FAIL");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update failed.";
                    }));
                    break;
                }

                // Same success rule as for the login reply.
                message = loginJson["message"];
                status = loginJson["status"];

                if (message == null || status == null || !message.ToString().Equals("Success") || status.ToObject<int>() != 200)
                {
                    mainWindow.LogView(LOGLEVEL.ERROR, "IPSETUP", deviceInfo.IPADDR, "Login process failed for camera setup");
                    SetStatus(deviceInfo.IPADDR, "FAIL");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update failed.";
                    }));
                    break;
                }

                int checkTypeValue = 0;
                int checkStateValue = 0;

                // A missing state leaves checkStateValue at 0, which does not fail the update.
                if (loginJson["data"] != null && loginJson["data"]["check"] != null && loginJson["data"]["check"]["state"] != null)
                {
                    checkStateValue = loginJson["data"]["check"]["state"].ToObject<int>();
                }

                if (checkStateValue == 1)
                {
                    SetStatus(deviceInfo.IPADDR, "FAIL");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update failed.";
                    }));
                    break;
                }

                // Unlike a missing state, a missing type fails the update.
                if (loginJson["data"] != null && loginJson["data"]["check"] != null && loginJson["data"]["check"]["type"] != null)
                {
                    checkTypeValue = loginJson["data"]["check"]["type"].ToObject<int>();
                }
                else
                {
                    SetStatus(deviceInfo.IPADDR, "FAIL");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update failed.";
                    }));
                    break;
                }

                // Type 7 is the device asking for a reboot; the reboot PUT is sent, and if it
                // succeeds the device is marked Success.
                if (checkTypeValue == 7)//7 reboot request
                {
                    //do reboot...
                    Uri = string.Format("{0}://{1}:{2}/{3}", Model.Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_CAMERA_WEBAPI_REBOOTING));

                    // senderModel is replaced here, and this branch always leaves the loop
                    // afterwards.
                    senderModel = new Model.HttpSenderModel();
                    senderModel.strUri = Uri;
                    senderModel.strID = mainWindow.GetAccountID(deviceInfo);
                    senderModel.strPasswd = mainWindow.GetAccountPass(deviceInfo);
                    senderModel.httpType = HTTP_TYPE.PUT;
                    senderModel.httpConType = HTTP_CONTYPE.JSON;
                    senderModel.strCookie = strCookie;

                    bRet = HttpConnector.HttpInterfaceRun(senderModel, ref strReceiveBody);
                    if (!bRet)
                    {
                        SetStatus(deviceInfo.IPADDR, strReceiveBody);
                        break;
                    }

                    // Success
                    SetStatus(deviceInfo.IPADDR, "Success");
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                        btn_Corfirm.IsEnabled = true;
                        FileLoadStaus.Text = "Firmware update complete.";
                    }));
                    break;
                }
                else
                {
                    // The post-increment compares the old count, so the 182nd reply without type 7
                    // fails the update: about three minutes at one poll per second, plus request
                    // time.
                    if (nRepeatCount++ > 180)
                    {
                        SetStatus(deviceInfo.IPADDR, "FAIL");
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                            btn_Corfirm.IsEnabled = true;
                            FileLoadStaus.Text = "Firmware update failed.";
                        }));
                        break;
                    }
                }

                // One-second pause between check polls.
                Thread.Sleep(1000);
            }

            // Reached after every break, so each camera worker logs its exit.
            mainWindow.LogView(LOGLEVEL.ERROR, "FwUpdate", deviceInfo.IPADDR, string.Format("FWUpdate Exits Thread {0}", deviceInfo.IPADDR));
            _resourcePool.Release();
        }

        /// <summary>
        /// Marshals a status change to the UI thread and updates the first row whose IP equals
        /// strIP; with no match only the refresh happens. It can be called from any thread because
        /// the work is queued with BeginInvoke.
        /// </summary>
        public void SetStatus(string strIP,string strStatus)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                foreach (FwDeviceData data in arrFwDeviceList)
                {
                    if (data.DeviceIP.Equals(strIP))
                    {
                        data.UpdateState = strStatus;
                        break;
                    }
                }

                // Refresh re-reads the items so the changed UpdateState is shown.
                FwUpdateList.Items.Refresh();
            }));
        }

        /// <summary>
        /// Builds one preparing row per non-null device, keeps the list for the update run, and
        /// binds the rows to FwUpdateList. It must be called before the update starts.
        /// </summary>
        public void SetFwList(List<LIST_DEVICEINFO> arrCheckedList)
        {
            foreach (LIST_DEVICEINFO deviceInfo in arrCheckedList)
            {
                // Null entries get no row.
                if (deviceInfo == null)
                    continue;

                this.arrFwDeviceList.Add(new FwDeviceData { DeviceIP = deviceInfo.IPADDR, UpdateState = "preparing" });
            }


            this.m_arrCheckedList = arrCheckedList;

            // Binding this same list instance lets SetStatus change rows in place and then
            // refresh.
            this.FwUpdateList.ItemsSource = this.arrFwDeviceList;
        }


        /// <summary>
        /// Lets the user drag the window by pressing the left mouse button on it.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
 
    }


}
