/*
 * Bundles what one HTTP request needs as public fields: target URI, credentials, scheme, headers,
 * form fields, raw body, content and auth kinds, cookie and timeout.
 */
using DeviceManager.Interface;
using System.Collections.Generic;

namespace DeviceManager.Model
{
    
    class HttpSenderModel
    {
        public HTTP_GET_CGI type;
        public string strUri;
        public string strID;
        public string strPasswd;
        public HTTP_TYPE httpType;
        public Dictionary<string, string> HeaderTable;
        public Dictionary<string, string> FormDataTable;
        public byte[] bySendBuffer;
        public HTTP_CONTYPE httpConType;
        public HTTP_AUTH httpAuth;
        public string strCookie;
        public int nTimeOutTime;
    }
}
