/*
 * Records one RTSP source to a file through a VLC instance created with recording arguments.
 * Callers start it with startRecording and end it with stop, which also releases the VLC objects.
 */
using System;

namespace vs.com.galretro.pam.nivs
{
    public class recorder
    {
        /// <summary>
        /// Source, buffering and target path as settled by the constructor.
        /// </summary>
        public string mrl;
        public int buffering;
        public string path;

        private VlcInstance instVLC;
        private VlcMedia mediaVLC;
        private VlcMediaPlayer playerVLC;
        /// <summary>
        /// True between a Play call and the matching Stop; it guards both startRecording and
        /// stopRecording.
        /// </summary>
        public bool IsPlaying;
        public bool IsKilled;

        public recorder()
        {
        }
        /// <summary>
        /// An empty MRL, audio codec or path falls back to built-in values ("none" drops the audio),
        /// and buffering below 2000 is raised to 2000.
        /// </summary>
        public recorder(int _buf, string _acodec,string _mrl,string _path)
        {
            if (_mrl.Length == 0)
                mrl = "rtsp://admin:<password>@10.148.60.103/h264/ch8/main";
            else
                mrl = _mrl;
            if (_buf < 2000)
                buffering = 2000;
            else
                buffering = _buf;
            if (_path.Length == 0)
                path = "E:\\record\\demo.mp4";
            else
                path = _path;
            // Buffering, audio codec and output path go into the instance arguments, so the target
            // file is fixed for the lifetime of the object.
            instVLC = new VlcInstance(Arguments.getRecordingArgs(buffering, _acodec.Length == 0 ? "none" : _acodec, path));
            mediaVLC = new VlcMedia(instVLC, mrl);
            playerVLC = new VlcMediaPlayer(mediaVLC, ImageFileMaker.SUB_IMAGE_WIDTH, ImageFileMaker.SUB_IMAGE_HEIGHT);
            IsPlaying = false;
            IsKilled = false;
        }

        /// <summary>
        /// Repeated calls start playback only once.
        /// </summary>
        public void startRecording()
        {
            if (!IsPlaying)
            {
                playerVLC.Play();
                IsPlaying = true;
            }
        }

        /// <summary>
        /// Does nothing when not recording, and leaves the VLC objects in place for stop to
        /// release.
        /// </summary>
        public void stopRecording() {
            if (IsPlaying)
            {
                playerVLC.Stop();
                IsPlaying = false;
            }
        }
        public void stop()
        {
            stopRecording();
            // Handles are released only when playback is stopped, and only once; each disposal is
            // skipped for a zero handle.
            if (!IsPlaying && playerVLC != null)
            {
                if (playerVLC.m_Handle != IntPtr.Zero)
                    playerVLC.Dispose();
                if (mediaVLC.m_Handle != IntPtr.Zero)
                    mediaVLC.Dispose();
                if (instVLC.Handle != IntPtr.Zero)
                    instVLC.Dispose();
                playerVLC = null;
                mediaVLC = null;
                instVLC = null;
            }
            // Set even when an earlier call had already released the handles.
            IsKilled = true;
        }
    }
}
