/*
 * Plays one stream in its own VLC instance and keeps its latest frame in memory. The constructor
 * picks the frame size from the MRL, builds the instance, media, player and MemoryRenderer in that
 * order, and starts playback. capture copies the newest frame out, snapshot writes a JPEG, and
 * stop releases everything in reverse order.
 */
using System;

namespace vs.com.galretro.pam.nivs
{
    public class Capturer 
    {
        bool m_IsCapturing = false;
        MemoryRenderer m_mr;
        System.Drawing.Bitmap singleFrame, fgBitmap;

        public byte[] m_abCurrBMPFrame;
        public string m_sStreamID,
                      m_sMRL, 
                      m_sWorkDir;

        private VlcInstance m_instVLC;
        private VlcMedia m_mediaVLC;
        private VlcMediaPlayer m_playerVLC;

        public Capturer(string sStreamID, int _buf, string _acodec,
            string sMRL, string sWorkDir, int QueueLen)
        {
            m_sStreamID = sStreamID;

            int _buffering = _buf;

            // The cache is never below 800 ms: 0 becomes 800, while 1200 stays 1200.
            if (_buf < 800) _buffering = 800;

            if (string.IsNullOrEmpty(sMRL)) throw new ArgumentNullException("'sMRL' is missing");
            m_sMRL = sMRL;
            if (string.IsNullOrEmpty(sWorkDir)) throw new ArgumentNullException("'sWorkDir' is missing");
            m_sWorkDir = sWorkDir;

            m_instVLC = new VlcInstance(Arguments.getPlayingArgs(_buffering));
            m_mediaVLC = new VlcMedia(m_instVLC, m_sMRL);
            int w,h;

            // An MRL ending in main gets the main image size and buffer; any other MRL gets the
            // sub size.
            if (sMRL.EndsWith("main"))
            {
                m_abCurrBMPFrame = new byte[ImageFileMaker.MAIN_IMAGE_DATA_LENGTH];
                w=ImageFileMaker.MAIN_IMAGE_WIDTH;h=ImageFileMaker.MAIN_IMAGE_HEIGHT;
            }
            else
            {
                m_abCurrBMPFrame = new byte[ImageFileMaker.SUB_IMAGE_DATA_LENGTH];
                w=ImageFileMaker.SUB_IMAGE_WIDTH;h=ImageFileMaker.SUB_IMAGE_HEIGHT;
            }

            m_playerVLC = new VlcMediaPlayer(m_mediaVLC,w,h);
            m_mr = new MemoryRenderer(m_playerVLC,QueueLen,w,h);
            m_mr.initialize();
            startCapturing();
        }

        public void startCapturing()
        {
            if (!m_IsCapturing)
            {
                m_IsCapturing = true;
                m_playerVLC.Play();
            }
        }
        public void stopCapturing()
        {
            if (m_IsCapturing)
            {
                m_playerVLC.Stop();
                m_IsCapturing=false;
            }
        }

        public void snapshot()
        {
            if (m_IsCapturing)
            {
                // The file is the ID plus .jpg in the folder given at construction; nothing is
                // written while not capturing.
                m_playerVLC.Snapshot(m_sWorkDir + m_sStreamID + ".jpg");
            }
        }

        /// <summary>
        /// Fills the same array on each call and returns it, so a caller that keeps a frame must
        /// copy it before the next call.
        /// </summary>
        public byte[] capture()
        {
            m_mr.getCurrFrame(m_abCurrBMPFrame);
            return m_abCurrBMPFrame;
        }
        
        /// <summary>
        /// stopCapturing runs first. Then the renderer, player, media and instance are disposed,
        /// each before the object it was built on.
        /// </summary>
        public void stop()
        {
            stopCapturing();
            if (m_mr != null) m_mr.Dispose();
            if (m_playerVLC != null) m_playerVLC.Dispose();
            if (m_mediaVLC != null) m_mediaVLC.Dispose();
            if (m_instVLC != null) m_instVLC.Dispose();
        }
    }
}
