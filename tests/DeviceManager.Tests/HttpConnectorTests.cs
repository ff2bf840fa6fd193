/*
 * Each test starts one or more StandInDevice instances on free loopback ports, drives
 * HttpConnector's static entry points against them, and checks both the parsed success payloads
 * and the failure text written to the ref result. xUnit makes a new class instance per test, so
 * m_devices holds only that test's devices, and Dispose stops them afterwards. Json builds the
 * shared request shape (digest auth, JSON content, user "admin"), which tests then adjust per
 * case. Answers from HttpDeviceInfo2 arrive through the static s_HttpResultCallback rather than a
 * return value, so those tests set it before calling.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using DeviceStandIn;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DeviceManager.Tests
{
    public class HttpConnectorTests : IDisposable
    {
        readonly List<StandInDevice> m_devices = new List<StandInDevice>();

        /// <summary>
        /// Binding port 0 lets the OS choose an unused port; the probe is stopped before returning
        /// so the device can bind that same port itself.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The device is recorded before any assertion runs, so Dispose still stops it when a test
        /// fails; the returned base URL has no trailing slash, so callers append "/" plus a path.
        /// </summary>
        string Start(StandInDevice device)
        {
            int port = FreePort();
            device.Start(port);
            m_devices.Add(device);
            return "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            m_devices.ForEach(d => d.Stop());
        }

        /// <summary>
        /// A null body leaves bySendBuffer null, which the GET requests use; passwd defaults to the
        /// password the devices are started with.
        /// </summary>
        static HttpSenderModel Json(string uri, HTTP_TYPE type, string body, string passwd = "1234") => new HttpSenderModel
        {
            strUri = uri,
            strID = "admin",
            strPasswd = passwd,
            httpType = type,
            bySendBuffer = body == null ? null : Encoding.UTF8.GetBytes(body),
            httpConType = HTTP_CONTYPE.JSON,
            httpAuth = HTTP_AUTH.DIGEST
        };

        [Fact]
        public void DigestJsonPost_AnswersWithTheRightPassword_AndFailsWithAReasonOtherwise()
        {
            string uri = Start(new StandInDevice("aibox", "admin", "1234")) + "/" + HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_PASSWORD_CHECKPW);
            string body = "{\"username\": \"admin\", \"password\": \"1234\"}";
            string result = "";

            // The same result variable is reused: a successful call leaves the device's JSON
            // answer in it, and a failing one leaves a reason that the next assertion searches for
            // the 401 status.
            Assert.True(HttpConnector.HttpInterfaceRun(Json(uri, HTTP_TYPE.POST, body), ref result));
            Assert.True(JObject.Parse(result)["valid"].ToObject<bool>());

            Assert.False(HttpConnector.HttpInterfaceRun(Json(uri, HTTP_TYPE.POST, body, "wrong"), ref result));
            Assert.Contains("401", result);
        }

        [Fact]
        public void Put_ChangesThePassword()
        {
            string url = Start(new StandInDevice("aibox", "admin", "1234"));
            string result = "";

            Assert.True(HttpConnector.HttpInterfaceRun(Json(url + "/" + HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_PASSWORD_SET), HTTP_TYPE.PUT,
                "{\"username\": \"admin\", \"password\": \"Secret-99\", \"role\": \"0\"}"), ref result));
            Assert.Equal("Secret-99", (string)JObject.Parse(result)["password"]);

            // After the PUT the old password should no longer authenticate, and only the new one
            // should work.
            string port = url + "/" + HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_PORT);
            Assert.False(HttpConnector.HttpInterfaceRun(Json(port, HTTP_TYPE.GET, null), ref result));
            Assert.True(HttpConnector.HttpInterfaceRun(Json(port, HTTP_TYPE.GET, null, "Secret-99"), ref result));
        }

        [Fact]
        public void ChunkedMultipartUpload_SendsRangeAndTokenHeaders()
        {
            string url = Start(new StandInDevice("aibridge", "admin", "1234"));
            // The byte cast wraps, so values run 0..255 and then start again at 0, giving 3000
            // bytes that are not all alike.
            byte[] file = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            string result = "";
            Assert.True(HttpConnector.HttpInterfaceRun(Json(url + "/" + HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_READY),
                HTTP_TYPE.POST, "{\"filesize\": 3000}"), ref result));
            // The ready answer supplies the token and expiry that every chunk repeats in its
            // headers.
            JObject ready = JObject.Parse(result);

            // With 3000 bytes and a step of 2000 there are two chunks: start 0, size 2000, "bytes
            // 0-1999/3000"; then start 2000, size Min(2000, 1000) = 1000, "bytes 2000-2999/3000".
            for (int start = 0; start < file.Length; start += 2000)
            {
                int size = Math.Min(2000, file.Length - start);
                HttpSenderModel chunk = Json(url + "/" + HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBRIDGE_FIRMWAREUPDATE_UPLOAD), HTTP_TYPE.POST, null);
                chunk.bySendBuffer = file.Skip(start).Take(size).ToArray();
                chunk.httpConType = HTTP_CONTYPE.MULTIPART;
                chunk.FormDataTable = new Dictionary<string, string> { { "name", "file" }, { "filename", "AIB.1.0.bin" } };
                chunk.HeaderTable = new Dictionary<string, string>
                {
                    { "X-Auth-Token", ready["token"].ToString() },
                    { "X-Auth-Expires", ready["expires"].ToString() },
                    { "Content-Range", string.Format("bytes {0}-{1}/{2}", start, start + size - 1, file.Length) },
                };
                // Passing result as the assertion message shows the failure reason if a chunk is
                // rejected.
                Assert.True(HttpConnector.HttpInterfaceRun(chunk, ref result), result);
            }
            // Only the last chunk's answer is left in result, and it should report the whole 3000
            // bytes as received.
            Assert.Equal(3000, JObject.Parse(result)["received"].ToObject<int>());
        }

        [Fact]
        public void ByteDownload_KeepsTheBodyAsBytes()
        {
            string url = Start(new StandInDevice("aibox", "admin", "1234"));
            string result = "";
            Assert.True(HttpConnector.HttpInterfaceRun(Json(url + "/" + HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_EXPORT_REQUEST), HTTP_TYPE.GET, null), ref result));

            byte[] db = null;
            // The export request's answer carries a path under "url" that is appended to the
            // device's base URL.
            HttpSenderModel download = Json(url + JObject.Parse(result)["url"], HTTP_TYPE.GET, null);
            // NON together with the byte[] overload keeps the download as raw bytes instead of
            // text.
            download.httpConType = HTTP_CONTYPE.NON;
            Assert.True(HttpConnector.HttpInterfaceRun(download, ref db));
            Assert.NotNull(JObject.Parse(Encoding.UTF8.GetString(db))["network/port"]);
        }

        [Fact]
        public void FirmwareUpdate_ReturnsTheUploadedPath_OrTheReason()
        {
            string uri = Start(new StandInDevice("camera", "admin", "1234")) + "/upload";
            byte[] file = Encoding.ASCII.GetBytes("firmware");

            // On success FirmwareUpdate returns the device's JSON answer, here mapping file0 to
            // the uploaded path; on failure the returned text carries the reason.
            string answer = HttpConnector.FirmwareUpdate(uri, "admin", "1234", true, file, "CAM.1.2.bin", "", HTTP_AUTH.BASIC);
            Assert.Equal("/tmp/CAM.1.2.bin", (string)JObject.Parse(answer)["file0"]);

            Assert.Contains("401", HttpConnector.FirmwareUpdate(uri, "admin", "bad", true, file, "CAM.1.2.bin", "", HTTP_AUTH.BASIC));
        }

        [Fact]
        public void HttpDeviceInfo2_HandsTheAnswerToTheCallback_AndSendsTheSessionCookie()
        {
            string url = Start(new StandInDevice("camera", "admin", "1234"));
            List<(HTTP_GET_CGI type, string url, bool ok, string body)> answers = new List<(HTTP_GET_CGI, string, bool, string)>();
            // The callback is static, so each test that uses it replaces it before making its
            // calls.
            HttpConnector.s_HttpResultCallback = (type, baseUrl, ok, body) => answers.Add((type, baseUrl, ok, body));

            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN, url, "", "admin", "1234", HTTP_TYPE.POST,
                "{\"login\":{\"userid\":\"admin\",\"passwd\":\"1234\",\"timestamp\":0}}", "");
            Assert.Equal((HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN, url, true), (answers[0].type, answers[0].url, answers[0].ok));
            // The session id sits at data.login.ISESSIONID in the login answer and is passed as
            // the last argument of the next call.
            string session = JObject.Parse(answers[0].body)["data"]["login"]["ISESSIONID"].ToString();

            // a wrong password is not asked for when the session cookie goes with the request
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET, url, "", "admin", "wrong", HTTP_TYPE.GET, "", session);
            Assert.True(answers[1].ok, answers[1].body);
            Assert.Equal("127.0.0.1", (string)JObject.Parse(answers[1].body)["data"]["data"]["ipv4"]["ipaddr"]);

            // Without the session cookie, the wrong password should lead to a failed answer.
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET, url, "", "admin", "wrong", HTTP_TYPE.GET, "", "");
            Assert.False(answers[2].ok);
        }

        [Fact]
        public void HttpDeviceInfo2_JoinsTheQueryToAPathThatCarriesItsOwn()
        {
            StandInDevice camera = new StandInDevice("camera", "admin", "1234");
            string url = Start(camera);
            string answer = null;
            HttpConnector.s_HttpResultCallback = (type, baseUrl, ok, body) => answer = body;

            // The query fragment starts with '&' so it can be joined to a CGI path that already
            // carries its own query; the device's stored password should change as a result.
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_PASSWORD_CAMERA_SET, url, "&usrcnt0=1&usrid0=admin&passwd0=New-pass1&groupid0=ADMIN",
                "admin", "1234", HTTP_TYPE.GET, "", "");
            Assert.Contains("return_code=0", answer);
            Assert.Equal("New-pass1", camera.Password);
        }

        [Fact]
        public async Task HttpsDeviceWhoseCertificateIsNotTrusted_IsNotAnswered()
        {
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The server accepts one connection, reads up to the end of the request headers and
            // writes a fixed 200 answer; the handshake exception is caught so that awaiting the
            // task does not throw.
            Task server = Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                using SslStream tls = new SslStream(client.GetStream());
                try
                {
                    tls.AuthenticateAsServer(certificate);
                    byte[] buffer = new byte[4096];
                    string head = "";
                    int read;
                    // Reading stops at the blank line ending the headers, or when the stream
                    // returns 0 bytes.
                    while (!head.Contains("\r\n\r\n") && (read = tls.Read(buffer, 0, buffer.Length)) > 0)
                        head += Encoding.ASCII.GetString(buffer, 0, read);
                    tls.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
                }
                catch (Exception)
                {
                    // the client refused the certificate
                }
            });

            string result = "";
            bool bAnswered = HttpConnector.HttpInterfaceRun(Json("https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/api/aibox/network/port", HTTP_TYPE.GET, null), ref result);
            // Awaiting the server lets the handshake attempt finish before the listener is stopped
            // and the outcome is asserted.
            await server;
            listener.Stop();
            Assert.False(bAnswered, result);
            Assert.StartsWith("FAIL : ", result);
        }

        [Fact]
        public void UnreachableDevice_FailsWithAReason()
        {
            string result = "";
            // FreePort returns a port that nothing listens on, so the connection is refused and a
            // reason starting with "FAIL : " is expected.
            Assert.False(HttpConnector.HttpInterfaceRun(Json("http://127.0.0.1:" + FreePort() + "/api/aibox/system/reboot", HTTP_TYPE.GET, null), ref result));
            Assert.StartsWith("FAIL : ", result);
        }
    }
}
