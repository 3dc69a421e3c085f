/*
 * Wraps libVLC's native instance, media and player handles. A VlcMedia is built from a VlcInstance
 * and a VlcMediaPlayer from a VlcMedia, so each must exist before the next is created. Each media
 * copies the instance's stream-output arguments as its own options. Each Dispose releases its
 * handle and zeroes it, so a second call does nothing.
 */
using System;
using System.Collections.Generic;

namespace vs.com.galretro.pam.nivs
{
    /// <summary>
    /// One libVLC instance. Its "--sout..." arguments are kept for the media made from it, since
    /// libVLC 3 ignores them on the instance.
    /// </summary>
    public class VlcInstance : IDisposable
    {
        private IntPtr m_Handle;
        internal readonly List<string> MediaOptions = new List<string>();

        public VlcInstance(string[] args)
        {
            m_Handle = LibVlc.libvlc_new(args.Length, args);
            // A zero handle means libvlc_new failed, and libVLC's last error message is put into
            // the exception text.
            if (m_Handle == IntPtr.Zero)
                throw new InvalidOperationException("libvlc_new failed: " + System.Runtime.InteropServices.Marshal.PtrToStringAnsi(LibVlc.libvlc_errmsg()));
            // Each argument starting with "--sout" becomes a media option. For example,
            // "--sout=#std{...}" loses its two dashes and gains a leading colon, giving
            // ":sout=#std{...}".
            foreach (string a in args)
                if (a.StartsWith("--sout")) MediaOptions.Add(":" + a.Substring(2));
        }

        public IntPtr Handle { get { return m_Handle; } }

        public void Dispose()
        {
            if (m_Handle != IntPtr.Zero) LibVlc.libvlc_release(m_Handle);
            m_Handle = IntPtr.Zero;
        }
    }

    public class VlcMedia : IDisposable
    {
        public IntPtr m_Handle;

        public VlcMedia(VlcInstance instance, string mrl)
        {
            m_Handle = LibVlc.libvlc_media_new_location(instance.Handle, mrl);
            // The options are added as the media is created, so every VlcMedia made from this
            // instance carries its stream-output arguments.
            foreach (string o in instance.MediaOptions)
                LibVlc.libvlc_media_add_option(m_Handle, o);
        }

        public void Dispose()
        {
            if (m_Handle != IntPtr.Zero) LibVlc.libvlc_media_release(m_Handle);
            m_Handle = IntPtr.Zero;
        }
    }

    public class VlcMediaPlayer : IDisposable
    {
        public IntPtr m_Handle;
        private int m_Width, m_Height;

        /// <summary>
        /// Width and height are the size of the snapshots it takes.
        /// </summary>
        public VlcMediaPlayer(VlcMedia media, int width, int height)
        {
            m_Handle = LibVlc.libvlc_media_player_new_from_media(media.m_Handle);
            m_Width = width;
            m_Height = height;
        }

        public void Play() { LibVlc.libvlc_media_player_play(m_Handle); }
        public void Stop() { LibVlc.libvlc_media_player_stop(m_Handle); }
        /// <summary>
        /// libVLC takes the pause flag as an int: 1 pauses and 0 resumes.
        /// </summary>
        public void Set_Pause(bool DoPause) { LibVlc.libvlc_media_player_set_pause(m_Handle, DoPause ? 1 : 0); }
        public bool IsPlaying { get { return LibVlc.libvlc_media_player_is_playing(m_Handle) != 0; } }

        /// <summary>
        /// Writes the current frame to path; false when there is no picture to take.
        /// </summary>
        public bool Snapshot(string path)
        {
            // libVLC returns 0 on success. The 0 argument selects the first video output, and the
            // width and height given to the constructor set the snapshot's picture size.
            return LibVlc.libvlc_video_take_snapshot(m_Handle, 0, path, m_Width, m_Height) == 0;
        }

        public void Dispose()
        {
            if (m_Handle != IntPtr.Zero) LibVlc.libvlc_media_player_release(m_Handle);
            m_Handle = IntPtr.Zero;
        }
    }
}
