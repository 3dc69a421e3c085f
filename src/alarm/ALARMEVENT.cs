/*
 * Callback signature for alarm notifications, carrying a channel number and alarm type.
 */
namespace vs.com.galretro.pam.nivs.alarm
{
    public delegate void onAlarmEvent(int ChannelNo, int AlarmType);
}
