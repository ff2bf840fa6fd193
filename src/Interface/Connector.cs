/*
 * Connects the user interface to the native device library through P/Invoke. A search hands a
 * managed callback to the library, which returns device records one pointer at a time; each record
 * is copied into a DEVICE_INFO and forwarded to the main window. Network adapters come back as a
 * count plus a pointer to consecutive DEVICE_NIC records, which are copied into a list. Selecting
 * an adapter IP and changing a device's address pass their values straight through to the library.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Windows.Documents;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace DeviceManager.Interface
{
    public class Connector
    {
        MainWindow mainWindow;

        public delegate void DeviceListCallback(IntPtr pstDeviceInfo);
        public DeviceListCallback s_DeviceListcallback;

        ///////////////////////////// Lib Loading
        [DllImport("daldanexDeviceLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int add(int x, int y);

        [DllImport("daldanexDeviceLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void CloseLib();

        [DllImport("daldanexDeviceLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void DeviceSearch(DeviceListCallback callback);

        [DllImport("daldanexDeviceLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void DeviceLibGetNICList(ref int nCount, ref IntPtr pNicData);

        [DllImport("daldanexDeviceLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void DeviceLibSetNicSelectedIP([MarshalAs(UnmanagedType.LPStr)] string strIP);

        [DllImport("daldanexDeviceLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void DeviceLibChangeDeviceInfo(ref DEVICE_IPCHANGE pstDeviceInfo);

        public Connector(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
        }

        public int AddTest(int x, int y)
        {
            return add(x, y);
        }

        public void DetachDll()
        {
            CloseLib();
        }

        public void GetDeviceListCallbackFunc(IntPtr pstDeviceInfo)
        {
            // Copies the record that the pointer addresses into a managed DEVICE_INFO, and only
            // this copy reaches the main window.
            DEVICE_INFO stDeviceInfo = (DEVICE_INFO)Marshal.PtrToStructure(pstDeviceInfo, typeof(DEVICE_INFO));
            mainWindow.AddDeviceInfoCallBack(stDeviceInfo);
        }

        public void ConDeviceSearch()
        {
            s_DeviceListcallback = new DeviceListCallback(GetDeviceListCallbackFunc);  // keep reference to prevent garbage collection
            DeviceSearch(s_DeviceListcallback);
        }

        public List<DEVICE_NIC> GetNicList()
        {
            int nCount = 0;
            IntPtr nicData = new IntPtr();

            // The library fills in both the count and the start of the record array. When nCount
            // stays 0, the loop never reads nicData and an empty list is returned.
            DeviceLibGetNICList(ref nCount, ref nicData);

            List<DEVICE_NIC> nics = new List<DEVICE_NIC>();
            int size = Marshal.SizeOf(typeof(DEVICE_NIC));
            int offset = 0;
            
            for (int i = 0; i < nCount; i++)
            {
                // Records are read back to back: with a 40-byte size, the third record (i = 2) is
                // read at nicData + 80. ToInt64 keeps the address arithmetic from being cut short
                // in 64-bit processes.
                DEVICE_NIC nic = (DEVICE_NIC)Marshal.PtrToStructure(new IntPtr(nicData.ToInt64() + offset), typeof(DEVICE_NIC));
                nics.Add(nic);
                offset += size;
            }
            return nics;
        }

        public void SetNicSelectedIP(string strSelectedIP)
        {
            DeviceLibSetNicSelectedIP(strSelectedIP);
        }

        public void ChangeDeviceIP(DEVICE_IPCHANGE deviceInfo)
        {
            // The structure is passed by reference, so the library gets a pointer to this method's
            // local copy, and any changes it makes never reach the caller.
            DeviceLibChangeDeviceInfo(ref deviceInfo);
        }
    }
}
