using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;
using vs.com.dalbero.easbg.easbu.dci.smp.player.api;
using vs.com.galretro.pam.nivs;
using vs.com.galretro.pam.nivs.alarm;

public class DeviceTests
{
    [Fact]
    public void Login_OpensASessionWithAlarmChannel_AndLogoutResetsUID()
    {
        HikvisionVideoRecord dvr = new HikvisionVideoRecord("127.0.0.1", 8000, "admin", "secret");
        dvr.Login(true);
        Assert.NotEqual(-1, dvr.UID);
        Assert.NotEqual(-1, dvr.AlarmHandle);

        dvr.Logout();
        Assert.Equal(-1, dvr.UID);
    }

    [Fact]
    public void AlarmMessage_RaisesOneEventPerRelatedChannel_OneBased()
    {
        HikvisionAlarm2 alarm = new HikvisionAlarm2();
        List<string> events = new List<string>();
        alarm.onAlarmEvent += (ch, type) => events.Add(ch + ":" + type);

        hikStructs.NET_DVR_ALARMINFO info = new hikStructs.NET_DVR_ALARMINFO();
        info.dwAlarmType = 3;
        info.dwAlarmRelateChannel = new uint[16];
        // Entries 0 and 4 become channels 1 and 5; entry 5 holds 2 and must raise no event.
        info.dwAlarmRelateChannel[0] = 1;
        info.dwAlarmRelateChannel[4] = 1;
        info.dwAlarmRelateChannel[5] = 2;
        IntPtr buf = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        try
        {
            Marshal.StructureToPtr(info, buf, false);
            // This relies on HikvisionAlarm2 having registered its callback with the SDK when it
            // was made.
            hikMethods.MessCallBack(0x1100, "127.0.0.1", buf, (uint)Marshal.SizeOf(info), 8000);
            // The same buffer under a different command must add no events.
            hikMethods.MessCallBack(0x4000, "127.0.0.1", buf, (uint)Marshal.SizeOf(info), 8000);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
        Assert.Equal(new[] { "1:3", "5:3" }, events);
    }
}
