/*
 * Holds one device's address and login and manages a session through the hikMethods SDK calls. UID
 * is -1 when not logged in. Login sets it and may open an alarm channel, and Logout clears it only
 * when the SDK reports success.
 */
using System;
using vs.com.dalbero.easbg.easbu.dci.smp.player.api;

namespace vs.com.galretro.pam.nivs
{
    public class HikvisionVideoRecord
    {
        public int Port;
        public string IP;
        public string Username;
        public string Password;
        hikStructs.NET_DVR_CLIENTINFO ClientInfo;

        public int AlarmHandle = -1;
        public int UID = -1;

        public HikvisionVideoRecord(string ip, int port, string username, string password)
        {
            ClientInfo = new hikStructs.NET_DVR_CLIENTINFO();
            IP = ip;
            Port = port;
            Username = username;
            Password = password;
        }

        public void Login(bool IsAlarmEnabled)
        {
            // The SDK is initialised before every login attempt; if that fails, UID stays as it
            // was.
            if (hikMethods.NET_DVR_Init())
            {
                hikStructs.NET_DVR_DEVICEINFO_V30 DeviceInfo = new hikStructs.NET_DVR_DEVICEINFO_V30();
                // The port is cast to ushort, so only values from 0 to 65535 pass unchanged. A
                // failed login leaves UID at -1.
                UID = hikMethods.NET_DVR_Login_V30(IP, (ushort)Port, Username, Password, ref DeviceInfo);

                if (UID != -1 && IsAlarmEnabled)
                {
                    // The alarm channel is opened only after a successful login.
                    AlarmHandle = hikMethods.NET_DVR_SetupAlarmChan(UID);
                }
            }

        }

        public void Logout()
        {
            Console.WriteLine("▼ Logout [" + IP + "] \t" +
                               "UID: " + UID + "▼");

            if (UID != -1)
            {
                bool success = hikMethods.NET_DVR_Logout_V30(UID);
                // A failed logout keeps the UID so the logout can be tried again.
                UID = success == true ? -1 : UID;
            }
        }

    }
}
