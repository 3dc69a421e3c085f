/*
 * Builds the option arrays handed to VLC, names recording files by the hour they cover, and holds
 * SQL text that looks up a camera's stream details by its monitor ID. Capturer builds its VLC
 * instance from getPlayingArgs. getRecordingArgs adds an output chain that transcodes to an MP4
 * file.
 */
using System;
using System.Collections.Generic;

namespace vs.com.galretro.pam.nivs
{
    static class Arguments
    {
        /// <summary>
        /// Options shared by recording: the dummy interface, no config file, no title or snapshot
        /// preview overlays, and a plugin folder relative to the working directory.
        /// </summary>
        static readonly string[] argBasicConf = new string[]
        {
            "-I","dummy","--ignore-config","--no-video-title-show","--no-snapshot-preview",
            @"--plugin-path=.\lib\vlcsdk\plugins"
        };
        /// <summary>
        /// acodec is the transcode chain's audio codec; "none" drops the audio.
        /// </summary>
        public static string[] getRecordingArgs(int buffering, string acodec, string path)
        {
            // Starts from a copy of the shared options, so the static array is never changed.
            List<string> lsArgs = new List<string>(argBasicConf);
            // The destination path is placed between single quotes inside the output chain.
            lsArgs.Add("--sout=#transcode{acodec=" + acodec + "}:std{access=file, mux=mp4,dst='" +path+ "'}");
            // buffering is the RTSP cache length in milliseconds.
            lsArgs.Add("--rtsp-caching=" + buffering);
            return lsArgs.ToArray();
        }
        public static string[] getPlayingArgs(int rtsp_caching)
        {
            List<string> lsArgs = new List<string>();
            // These options give a 352x288 RV32 frame; the pitch is 352 pixels times 4 bytes,
            // which is 1408.
            lsArgs.Add("--rtsp-caching=" + rtsp_caching);
            lsArgs.Add("--vmem-chroma=RV32");
            lsArgs.Add("--vmem-width=352");
            lsArgs.Add("--vmem-height=288");
            lsArgs.Add("--vmem-pitch=1408");
            lsArgs.Add("--snapshot-format=jpg");
            return lsArgs.ToArray();
        }

        /// <summary>
        /// Names a file from the current hour to the next one, as a prefix plus the end hour and
        /// 0000.mp4. niTime packs minutes and seconds as MMSS, so it runs from 0 to 5959. At
        /// 14:25:07 niTime is 2507, the prefix is the date followed by _14_142507_, and the name
        /// ends in 150000.mp4. From 5950, the last ten seconds of an hour, the file is named for
        /// the next hour. At 14:59:55 the prefix takes next's date and 15, and zone_next is raised
        /// again, so the name ends in 160000.mp4.
        /// </summary>
        public static string getCompleteFilename()
        {
            int zone_begin=0, 
                zone_next=0;
            int niTime = 0;
            string prefix = "";
            string nextHour = "";
            DateTime now = DateTime.Now, 
                     next = now.AddHours(1);

            zone_begin = now.Hour;
            zone_next = zone_begin + 1; 
            // Past 23 the hour wraps to 0. At 23:59:55 the next-hour branch writes 00 with the
            // following day's date, and the name ends in 010000.mp4.
            if (zone_next > 23) zone_next = 0;

            niTime = now.Minute * 100 + now.Second;
            if (niTime >=       0 && niTime < 5950)
                prefix = now.ToString("yyyyMMdd_HH_") + now.ToString("HHmmss_");

            else if (niTime >= 5950 && niTime <= 5959)
            {
                if (zone_next < 10)
                    nextHour  = "0" + zone_next;
                else
                    nextHour = zone_next.ToString();
                prefix = next.ToString("yyyyMMdd_") + nextHour + now.ToString("_HHmmss_");
                zone_next++;
                if (zone_next > 23) zone_next = 0;
            }

            if (zone_next < 10)
                nextHour = "0" + zone_next + "0000.mp4";
            else
                nextHour = zone_next.ToString() + "0000.mp4";

            return               prefix + nextHour ;
        }


        /// <summary>
        /// :CAM_ID is a named bind parameter. This query joins a camera to its connection row and
        /// to the DVR it connects to, giving the DVR's IP, user name, password and channel number.
        /// </summary>
        public static string unicode2mrl_for_dvr =  @"
SELECT DISTINCT 
    CCCI.MONITOR_UNICODE, CCCI.CAM_DEVICE_P_SN, CCDI.DVR_IP, CCDI.DVR_USER_NAME, CCDI.DVR_PASSWORD,CCCC.CONNECT_CHANNEL_NO
FROM 
    MES1.C_CCTV_CAMERA_INFO CCCI,
    MES1.C_CCTV_CAMERA_CONNECT CCCC,
    MES1.C_CCTV_DVR_INFO CCDI
WHERE 1=1
    AND CCDI.DVR_DEVICE_P_SN = CCCC.CONNECT_DEVICE_P_SN
    AND CCCC.CAM_DEVICE_P_SN = CCCI.CAM_DEVICE_P_SN
    AND CCCI.MONITOR_UNICODE = :CAM_ID
";
        /// <summary>
        /// For a camera reached directly, the address and login come from the camera row alone.
        /// </summary>
        public static string unicode2mrl_for_ipc = @"
SELECT DISTINCT CCCI.MONITOR_UNICODE, CCCI.CAM_DEVICE_P_SN, CCCI.IP_CAMERA_ADDRESS, CCCI.IP_CAMERA_USER_NAME, CCCI.IP_CAMERA_PASSWORD
FROM 
    MES1.C_CCTV_CAMERA_INFO CCCI
WHERE
    CCCI.MONITOR_UNICODE = :CAM_ID
";
        /// <summary>
        /// Maps a monitor ID to its camera's P_SN through the monitor table.
        /// </summary>
        public static string unicode2psn = @"
SELECT DISTINCT CMI.MONITOR_UNICODE, CCCI.CAM_DEVICE_P_SN
FROM 			
    MES1.C_MONITOR_INFO CMI,
    MES1.C_CCTV_CAMERA_INFO CCCI
WHERE 
    CMI.MONITOR_UNICODE = :CAM_ID 
    AND CCCI.MONITOR_UNICODE = CMI.MONITOR_UNICODE
";
    }
}
