/*
 * Holds device setup values as three parallel slots (indexes 0 to 2), each with option lists,
 * current strings and current/min/max numbers, plus audio and mic/speaker volume settings, which
 * Clear resets in place. LIST_USERINFO holds one user's account fields, and its static GetInstance
 * hands every caller the same lazily created list of such records.
 */
using System.Collections.Generic;

namespace DeviceManager
{
    /// <summary>
    /// 카메라의 세팅 정보에대한 객체
    /// </summary>
    public class DEVICE_SETUPSPEC
    {
        public DEVICE_SETUPSPEC() { }

        public void Clear()
        {
            // The bound of 3 matches the length of every per-slot array; lists are emptied with
            // Clear and array entries overwritten, so the same array and list objects stay in
            // place for any code holding references to them.
            for (int i = 0; i < 3; i++)
            {
                arrCodec[i].Clear();
                arrSize[i].Clear();
                arrBitrateCon[i].Clear();

                nCurAvarageBitrate[i] = 0;
                nMinAvarageBitrate[i] = 0;
                nMaxAvarageBitrate[i] = 0;

                strCurCodec[i] = "";
                strCurSize[i] = "";

                nCurFps[i] = 0;
                nMinFps[i] = 0;
                nMaxFps[i] = 0;

                nCurGop[i] = 0;
                nMinGop[i] = 0;
                nMaxGop[i] = 0;

                strCurBitratecon[i] = "";
            }

            strAudioEnable = "";

            // Clear leaves all three mic values at 1, whereas a new object starts every volume
            // field at 0.
            nMinMicVol = 1;
            nMaxMicVol = 1;
            nCurMicVol = 1;

            nMinSpeakerVol = 1;
            nMaxSpeakerVol = 1;
            nCurSpeakerVol = 0;
        }
        /// <summary>
        /// Each array here and below has three slots that share their index with the loop in Clear.
        /// </summary>
        public List<string>[] arrCodec = new List<string>[] { new List<string>(), new List<string>(), new List<string>() };
        public string[] strCurCodec = new string[3] { "", "", "" };

        public List<string>[] arrSize = new List<string>[] { new List<string>(), new List<string>(), new List<string>() };
        public string[] strCurSize = new string[3] { "", "", "" };

        public int[] nCurFps = new int[3];
        public int[] nMinFps = new int[3];
        public int[] nMaxFps = new int[3];

        public int[] nCurGop = new int[3];
        public int[] nMinGop = new int[3];
        public int[] nMaxGop = new int[3];

        public List<string>[] arrBitrateCon = new List<string>[] { new List<string>(), new List<string>(), new List<string>() };
        public string[] strCurBitratecon = new string[3] { "", "", "" };

        public int[] nCurAvarageBitrate = new int[3];
        public int[] nMinAvarageBitrate = new int[3];
        public int[] nMaxAvarageBitrate = new int[3];
        public string strAudioEnable = "";

        public int nMinMicVol;
        public int nMaxMicVol;
        public int nCurMicVol;


        public int nMinSpeakerVol;
        public int nMaxSpeakerVol;
        public int nCurSpeakerVol;

    }
    public class LIST_USERINFO
    {
       
        /// <summary>
        /// Stays null until the first GetInstance call.
        /// </summary>
        private static List<LIST_USERINFO> instance;
        public string UserId { get; set; }

        public string UserGroup { get; set; }

        public List<string> UserGroupList { get; set; }

        public string UserPasswd { get; set; }

        public string UserEmail { get; set; }

        public int UserEmailServer { get; set; }

        public bool UserEmailNotify { get; set; }

        public bool UserEmailCertificaton { get; set; }

        public string UserPhone { get; set; }

        public bool UserPhoneNotify { get; set; }

        public string UserCovert { get; set; }

        public bool UserAuthPopup { get; set; }

        public string UserStatus { get; set; }

        public string UserDelButVisible { get; set; }

        /// <summary>
        /// The first call creates an empty list, and every later call returns that same list, so
        /// entries added by one caller are seen by all.
        /// </summary>
        public static List<LIST_USERINFO> GetInstance()
        {
            if (instance == null)
            {
                instance = new List<LIST_USERINFO>();
            }
            return instance;
        }

        /// <summary>
        /// Each new record gets its own group list of ADMIN, MANAGER and USER in that order, while
        /// UserGroup and the other string properties stay null.
        /// </summary>
        public LIST_USERINFO()
        {
            UserGroupList = new List<string>();
            UserGroupList.Add("ADMIN");
            UserGroupList.Add("MANAGER");
            UserGroupList.Add("USER");
        }
    }



}
