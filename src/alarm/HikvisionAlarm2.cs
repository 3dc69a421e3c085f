/*
 * Registers one message callback with the device SDK when built and turns alarm messages into
 * onAlarmEvent calls, one for each channel flagged in the message. Only command 0x1100 is handled.
 * Its buffer is read as NET_DVR_ALARMINFO, and the alarm type is passed along with each channel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using vs.com.dalbero.easbg.easbu.dci.smp.player.api;

namespace vs.com.galretro.pam.nivs.alarm
{
    public class HikvisionAlarm2
    {
        /// <summary>
        /// The delegate is kept in a field so it stays referenced while native code holds it; a
        /// collected delegate could not be called back.
        /// </summary>
        private event hikMethods.fMessCallBack_NEW m_AlarmCallback = null;

        public event onAlarmEvent onAlarmEvent
        {
            add { m_onAlarmEvent += value; }
            remove { m_onAlarmEvent -= value; }
        }

        public HikvisionAlarm2()
        {
            m_AlarmCallback = new hikMethods.fMessCallBack_NEW(fMessageNew);
            hikMethods.NET_DVR_SetDVRMessCallBack_NEW(m_AlarmCallback);
        }

        bool fMessageNew(int lCommand, string sDVRIP, IntPtr pBuf, uint dwBufLen, ushort dwLinkDVRPort)
        {
            switch (lCommand)
            {
                case 0x1100:                   
                    {
                        hikStructs.NET_DVR_ALARMINFO struAlarmInfo = (hikStructs.NET_DVR_ALARMINFO)Marshal.PtrToStructure(pBuf, typeof(hikStructs.NET_DVR_ALARMINFO));
                        int type = (int)struAlarmInfo.dwAlarmType;
                        List<int> channels = this.GetAlarmChannel(struAlarmInfo);

                        foreach (int ch in channels)
                        {
                            if (m_onAlarmEvent != null)
                                m_onAlarmEvent(ch, type);
                        }
                        break;
                    }
            }
            // Every message returns true, whether it was handled or not.
            return true;
        }

        private event onAlarmEvent m_onAlarmEvent;
        /// <summary>
        /// Channel numbers are 1-based: flags of 0,1,0,1 give channels 2 and 4. Only a flag equal
        /// to 1 counts.
        /// </summary>
        private List<int> GetAlarmChannel(hikStructs.NET_DVR_ALARMINFO struAlarmInfo)
        {
            List<int> chs = new List<int>();
            for (int i = 0; i < struAlarmInfo.dwAlarmRelateChannel.Length; i++)
            {
                if (struAlarmInfo.dwAlarmRelateChannel[i] == 1)
                {
                    chs.Add(i + 1);
                }
            }
            return chs;
        }
    }
}
