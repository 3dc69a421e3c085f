using System;
using System.Runtime.InteropServices;
using System.Text;

namespace vs.com.galretro.pam.nivs
{
    /// <summary>
    /// Has the player decode into memory as RV32 frames of width x height, and keeps the last
    /// queueLength of them.
    /// </summary>
    public class MemoryRenderer : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr LockCallback(IntPtr opaque, IntPtr planes);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnlockCallback(IntPtr opaque, IntPtr picture, IntPtr planes);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DisplayCallback(IntPtr opaque, IntPtr picture);

        private VlcMediaPlayer m_player;
        private int m_Width, m_Height, m_FrameSize;
        private IntPtr[] m_Frames;
        private int m_Newest = -1;
        private readonly object m_oLock = new object();

        // Kept in fields so that they live as long as libVLC holds their pointers.
        private LockCallback m_Lock;
        private UnlockCallback m_Unlock;
        private DisplayCallback m_Display;

        public MemoryRenderer(VlcMediaPlayer player, int queueLength, int width, int height)
        {
            m_player = player;
            m_Width = width;
            m_Height = height;
            m_FrameSize = width * height * 4;
            m_Frames = new IntPtr[Math.Max(queueLength, 1)];
            for (int i = 0; i < m_Frames.Length; i++)
                m_Frames[i] = Marshal.AllocHGlobal(m_FrameSize);
        }

        public void initialize()
        {
            m_Lock = OnLock;
            m_Unlock = OnUnlock;
            m_Display = OnDisplay;
            LibVlc.libvlc_video_set_format(m_player.m_Handle, Encoding.ASCII.GetBytes("RV32"), m_Width, m_Height, m_Width * 4);
            LibVlc.libvlc_video_set_callbacks(m_player.m_Handle, Marshal.GetFunctionPointerForDelegate(m_Lock),
                Marshal.GetFunctionPointerForDelegate(m_Unlock), Marshal.GetFunctionPointerForDelegate(m_Display), IntPtr.Zero);
        }

        // libVLC writes the next slot between lock and unlock; the monitor is held meanwhile so
        // that a reader never copies a frame half written.
        private IntPtr OnLock(IntPtr opaque, IntPtr planes)
        {
            System.Threading.Monitor.Enter(m_oLock);
            int slot = (m_Newest + 1) % m_Frames.Length;
            Marshal.WriteIntPtr(planes, m_Frames[slot]);
            return (IntPtr)slot;
        }

        private void OnUnlock(IntPtr opaque, IntPtr picture, IntPtr planes)
        {
            System.Threading.Monitor.Exit(m_oLock);
        }

        private void OnDisplay(IntPtr opaque, IntPtr picture)
        {
            lock (m_oLock) m_Newest = (int)picture;
        }

        /// <summary>
        /// Copies the newest whole frame into buffer; it is left as it is while no frame came.
        /// </summary>
        public void getCurrFrame(byte[] buffer)
        {
            lock (m_oLock)
            {
                if (m_Newest >= 0)
                    Marshal.Copy(m_Frames[m_Newest], buffer, 0, Math.Min(buffer.Length, m_FrameSize));
            }
        }

        public void Dispose()
        {
            lock (m_oLock)
            {
                foreach (IntPtr frame in m_Frames)
                    Marshal.FreeHGlobal(frame);
                m_Frames = new IntPtr[0];
                m_Newest = -1;
            }
        }
    }
}
