using DeviceManager.Interface;

namespace DeviceManager
{
    public partial class MainWindow
    {
        /// <summary>The answer of HttpConnector.HttpDeviceInfo/HttpDeviceInfo2.</summary>
        void HttpResultCallBack(HTTP_GET_CGI type, string strBaseUrl, bool bSuccess, string strBody)
        {
            LogView(bSuccess ? LOGLEVEL.INFO : LOGLEVEL.ERROR, type.ToString(), strBaseUrl, bSuccess ? "OK" : strBody);
        }
    }
}
