// Stand-in for the Hikvision DVR SDK wrapper: a device, so no DVR is reached. It keeps the sessions
// it hands out and, as the SDK does, the message callback, through which a device message arrives.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace vs.com.dalbero.easbg.easbu.dci.smp.player.api
{
    public static class hikStructs
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CLIENTINFO
        {
            public int lChannel;
            public IntPtr hPlayWnd;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_DEVICEINFO_V30
        {
            public byte byChanNum;
            public byte byAlarmInPortNum;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_ALARMINFO
        {
            public uint dwAlarmType;
            public uint dwAlarmInputNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public uint[] dwAlarmRelateChannel;
        }
    }

    public static class hikMethods
    {
        public delegate bool fMessCallBack_NEW(int lCommand, string sDVRIP, IntPtr pBuf, uint dwBufLen, ushort dwLinkDVRPort);

        /// <summary>The callback the application registered; a device message is delivered through it.</summary>
        public static fMessCallBack_NEW MessCallBack;
        private static bool s_IsInitialized;
        private static int s_NextUserID;
        private static readonly HashSet<int> s_Sessions = new HashSet<int>();

        public static bool NET_DVR_Init()
        {
            s_IsInitialized = true;
            return true;
        }

        /// <summary>A new user id, or -1 before NET_DVR_Init or without an address or user name.</summary>
        public static int NET_DVR_Login_V30(string sDVRIP, ushort wDVRPort, string sUserName, string sPassword, ref hikStructs.NET_DVR_DEVICEINFO_V30 lpDeviceInfo)
        {
            if (!s_IsInitialized || string.IsNullOrEmpty(sDVRIP) || string.IsNullOrEmpty(sUserName)) return -1;
            lock (s_Sessions)
            {
                s_Sessions.Add(s_NextUserID);
                return s_NextUserID++;
            }
        }

        public static int NET_DVR_SetupAlarmChan(int lUserID)
        {
            lock (s_Sessions) return s_Sessions.Contains(lUserID) ? lUserID : -1;
        }

        public static bool NET_DVR_Logout_V30(int lUserID)
        {
            lock (s_Sessions) return s_Sessions.Remove(lUserID);
        }

        public static bool NET_DVR_SetDVRMessCallBack_NEW(fMessCallBack_NEW fMessageCallBack)
        {
            MessCallBack = fMessageCallBack;
            return true;
        }
    }
}
