/*
 * Plays one media source through libVLC objects made for it, with VLC arguments taken from a
 * space-separated string. StreamLoop creates each instance inside its own application domain and
 * uses it across the boundary, so the type derives from MarshalByRefObject. The constructor picks
 * out the local RTSP serving port and the media type. Play, pause and stop keep m_ss in step with
 * the player, and stop also releases the VLC handles.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;
using vs.com.galretro.pam.nivs.itf;

namespace vs.com.galretro.pam.nivs
{
    public class Stream : MarshalByRefObject, IiVRWorkItem
    {
        public static string[] asMediaTypePrefix = {
                "file:///", /*                             Plain_media_file */
                "http://", /*                              HTTP_URL */
                "ftp://", /*                               FTP_URL */
                "mms://", /*                               MMS_URL */
                "screen://", /*                            Screen_capture */
                "dvd://", /*                               DVD_device */
                "vcd://", /*                               VCD_device */
                "cdda://", /*                              Audio_CD_device */
                "udp://", /*                               UDP_stream */
                "dshow://" /*                              Show_device */
            };
        public enum MediaType : int
        {
            Unknown = -1,
            Plain_media_file = 0,
            HTTP_URL = 1,
            FTP_URL = 2,
            MMS_URL = 3,
            Screen_capture = 4,
            DVD_device = 5,
            VCD_device = 6,
            Audio_CD_device = 7,
            UDP_stream = 8,
            Show_device = 9,
        };

        private int PlayPort;
        private MediaType m_mt = MediaType.Unknown;
        private string m_sName;
        private string m_sStreamID;
        private string m_sFileListEach;
        private string m_sVLCArgEach;
        public StreamStatus m_ss = StreamStatus.Stopped;
        public bool m_IsPlaying = false;
        public bool m_IsKilled = false;

        private VlcInstance m_instVLC;
        private VlcMedia m_mediaVLC;
        private VlcMediaPlayer m_playerVLC;


        public StreamStatus Status { get { return m_ss; } }
        /// <summary>
        /// Starts playback briefly if the stream is stopped and stops it again afterwards, so
        /// state is left as it was; a paused stream gives its paused picture.
        /// </summary>
        public string player_snapshot()          /* return an absolute file path if OK, or null if NG. */
        {
            try
            {
                if (m_ss == StreamStatus.Stopped)
                    m_playerVLC.Play();

                // The shot is taken one second after a stopped stream has been started.
                Thread.Sleep(1000);     /*          sleep 1 second.          */

                // Named from the current time in the working directory as yyyyMMdd_HHmmss.jpg, so
                // two shots within the same second share a name.
                string asnapshot_path = Path.GetFullPath(string.Format("./{0}.jpg", DateTime.Now.ToString("yyyyMMdd_HHmmss")));

                if (m_playerVLC.Snapshot(asnapshot_path)) //waiting to write.
                {
                    return asnapshot_path;
                }
            }
            finally
            {
                if (m_ss == StreamStatus.Stopped)
                    m_playerVLC.Stop();
            }

            return null;
        }
        public bool player_set_pause(bool DoPause)
        {
            pauseStreaming(DoPause);
            return true;
        }
        public bool player_play()
        {
            startStreaming();
            return true;
        }
        public bool player_stop()
        {
            stopStreaming();
            return true;
        }
        /// <summary>
        /// Asks the player directly, so it can differ from Status.
        /// </summary>
        public bool IsPlaying { get { return m_playerVLC.IsPlaying; } }
        public Stream(string sStreamID, string sName, string sFileListEach, string sVLCArgEach)
        {
            m_sStreamID = sStreamID;
            m_sName = sName;
            m_sFileListEach = sFileListEach;
            m_sVLCArgEach = sVLCArgEach;

            // Arguments are split at spaces, so a space inside one argument is written as %20 and
            // restored here.
            string[] asArgs = m_sVLCArgEach.Split(new char[] { ' ' });
            for (int i = 0; i < asArgs.Length; i++)
            {
                asArgs[i] = asArgs[i].Replace("%20", " ");
                int PlayPortIdx = asArgs[i].IndexOf("sdp=rtsp://:");
                if (PlayPortIdx != -1)  //sdp=rtsp://:8554/0
                {
                    PlayPortIdx += 12;
                    //pick up the port number
                    int PlayPortEndIdx = asArgs[i].IndexOf("/", PlayPortIdx);
                    if (PlayPortEndIdx != -1)
                        PlayPort = int.Parse(asArgs[i].Substring(PlayPortIdx, PlayPortEndIdx - PlayPortIdx));
                }
            }

            m_instVLC = new VlcInstance(asArgs);

            Console.Out.WriteLine("Stream.ctor: arg list:");
            foreach (string s in asArgs)
                Console.Out.WriteLine("Stream.ctor: arg value = " + s);

            m_mediaVLC = new VlcMedia(m_instVLC, m_sFileListEach);
            // The first prefix the file list starts with sets the type; Unknown is skipped because
            // -1 is no valid index.
            foreach (MediaType v in Enum.GetValues(typeof(MediaType)))
            {
                if (v == MediaType.Unknown)
                    continue;
                if (m_sFileListEach.StartsWith(asMediaTypePrefix[(int)v]))
                {
                    m_mt = v;
                    break;
                }
            }


            m_playerVLC = new VlcMediaPlayer(m_mediaVLC, ImageFileMaker.SUB_IMAGE_WIDTH, ImageFileMaker.SUB_IMAGE_HEIGHT);

        }

        public string PlayMRL { get { return string.Format("rtsp://{0}:{1}/", "127.0.0.1", PlayPort); } }
        public string Name { get { return m_sName; } }
        public string MediaTypeName { get { return Enum.GetName(typeof(MediaType), m_mt); } }
        private void startStreaming()
        {
            // From Paused, Play is called again and the state becomes Playing.
            if (m_ss != StreamStatus.Playing)
            {
                m_playerVLC.Play();
                m_ss = StreamStatus.Playing;
            }
        }
        private void stopStreaming()
        {
            // A paused stream is stopped too.
            if (m_ss != StreamStatus.Stopped)
            {
                m_playerVLC.Stop();
                m_ss = StreamStatus.Stopped;
            }
        }
        private void pauseStreaming(bool DoPause)
        {
            m_playerVLC.Set_Pause(DoPause);
            // Paused is reached only from Playing, and unpausing returns to Playing only from
            // Paused; other states stay as they were.
            if (m_ss == StreamStatus.Playing && DoPause)
            {
                m_ss = StreamStatus.Paused;
            }
            else if (m_ss == StreamStatus.Paused && !DoPause)
            {
                m_ss = StreamStatus.Playing;
            }
        }
        #region>--- interface implementation...
        public bool init() { return true; }
        public bool start()
        {
            startStreaming();
            return true;
        }
        /// <summary>
        /// The VLC objects are disposed here, and m_IsKilled records that the stream is finished.
        /// </summary>
        public void stop()
        {
            stopStreaming();
            if (m_playerVLC != null)
                m_playerVLC.Dispose();
            if (m_mediaVLC != null)
                m_mediaVLC.Dispose();
            if (m_instVLC != null)
                m_instVLC.Dispose();
            m_IsKilled = true;
        }

        public string ID { get { return m_sStreamID; } }
        #endregion<--- interface implementation...
        #region>--- for debug...
        public override string ToString()
        {
            return ID;
        }
        #endregion<--- for debug...

        /// <summary>
        /// A null lease lets the object live as long as its domain, so the proxy StreamLoop holds
        /// does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
