/*
 * Declares P/Invoke bindings to the libVLC C API, all using the Cdecl convention and ANSI strings.
 * A caller creates an instance with libvlc_new, builds media from an MRL, adds options to it, and
 * wraps it in a player. The caller then gives the player a window or frame callbacks plus a
 * format, and plays, pauses, stops or snapshots it. Each handle from libvlc_new,
 * libvlc_media_new_location and libvlc_media_player_new_from_media has its own release call.
 */
using System;
using System.Runtime.InteropServices;

namespace vs.com.galretro.pam.nivs
{
    internal static class LibVlc
    {
        /// <summary>
        /// The path is relative, so where the DLL is found depends on the runtime's native-library
        /// search rather than on a fixed location.
        /// </summary>
        public const string VLC_NATIVE_LIB_PATHNAME = "vlcsdk\\libvlc.dll";

        /// <summary>
        /// argc must equal argv.Length, because libVLC reads that many string pointers. The call
        /// returns IntPtr.Zero when the instance cannot be created.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libvlc_new")]
        public static extern IntPtr libvlc_new(int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_release(IntPtr instance);
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libvlc_media_new_location")]
        public static extern IntPtr libvlc_media_new_location(
               IntPtr p_instance,
               [MarshalAs(UnmanagedType.LPStr)] string psz_mrl);

        /// <summary>
        /// Adds an option such as ":sout=..." to the media; libVLC 3 reads the stream output only from
        /// here, not from the instance's arguments.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_media_add_option(IntPtr p_md, [MarshalAs(UnmanagedType.LPStr)] string psz_options);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libvlc_media_release")]
        public static extern void libvlc_media_release(IntPtr p_meta_desc);

        /// <summary>
        /// The player holds its own reference to the media, so the caller may release its media
        /// handle as soon as this returns.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libvlc_media_player_new_from_media(IntPtr media);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_media_player_release(IntPtr player);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_media_player_set_hwnd(IntPtr player, IntPtr drawable);

        /// <summary>
        /// Returns an extra reference to the current media, or IntPtr.Zero if there is none; that
        /// reference must be released.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libvlc_media_player_get_media(
               IntPtr player);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_media_player_set_media(
                                                     IntPtr player, IntPtr media);

        /// <summary>
        /// Starting playback is asynchronous: 0 means it began and -1 means an error, and
        /// is_playing may still report 0 right after.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libvlc_media_player_play(IntPtr player);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libvlc_media_player_is_playing(
                                                     IntPtr player);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_media_player_set_pause(
                                                     IntPtr player, int do_pause);

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libvlc_media_player_stop")]
        public static extern void libvlc_media_player_stop(
                                                     IntPtr player);

        /// <summary>
        /// libVLC stores these raw function pointers, so whatever backs them must stay alive while
        /// the player may call them. opaque is passed back to each callback unchanged.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_video_set_callbacks(
                                                           IntPtr player,
                                                           IntPtr lockFrame,
                                                           IntPtr unlockFrame,
                                                           IntPtr displayFrame,
                                                           IntPtr opaque);

        /// <summary>
        /// chroma holds a four-character code such as RV32. pitch is bytes per row, for example 640
        /// pixels × 4 bytes = 2560, so each frame buffer needs pitch × height bytes.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_video_set_format(
                                                              IntPtr player, [MarshalAs(UnmanagedType.LPArray)] byte[] chroma, int width, int height, int pitch);

        /// <summary>
        /// Num picks the video output (0 for the first). A width and height of 0 keep the source
        /// size. The call returns 0 on success and -1 when no video output exists.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libvlc_video_take_snapshot(IntPtr player,
                                                           int Num,
                                                           [MarshalAs(UnmanagedType.LPStr)] string psz_filepath,
                                                           int i_width,
                                                           int i_height);

        //LIBVLC
        //ERROR  MESSAGES

        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libvlc_clearerr();

        /// <summary>
        /// Returns IntPtr.Zero when no error is pending; the text stays libVLC's, so the caller
        /// copies it with Marshal.PtrToStringAnsi and never frees it.
        /// </summary>
        [DllImport(VLC_NATIVE_LIB_PATHNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libvlc_errmsg();

    }
}
