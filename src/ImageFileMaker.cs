/*
 * Builds one image file in memory. A fixed-size buffer for the main or sub resolution takes a
 * header read from a header.bin file, followed by pixel data the caller copies in. ImageData hands
 * out that same buffer.
 */
using System;
using System.IO;

namespace vs.com.galretro.pam.nivs
{
    /*
     * takes bunch of data into one image file, by appending
     * with built-in header based on its pixcel size and color depth.
     */
    public class ImageFileMaker
    {
        #region>--- constants...
        public const int SUB_IMAGE_WIDTH = 352;
        public const int SUB_IMAGE_HEIGHT = 288;
        public const int SUB_IMAGE_COLOR_DEPTH = 4;
        public const int SUB_IMAGE_HEADER_LENGTH = 54;
        /// <summary>
        /// 352 × 288 × 4 = 405504 bytes of pixel data; with the 54-byte header a sub file is 405558
        /// bytes.
        /// </summary>
        public const int SUB_IMAGE_DATA_LENGTH = SUB_IMAGE_WIDTH * SUB_IMAGE_HEIGHT * SUB_IMAGE_COLOR_DEPTH;
        public const int SUB_IMAGE_FILE_LENGTH = SUB_IMAGE_HEADER_LENGTH + SUB_IMAGE_DATA_LENGTH;

        public const int MAIN_IMAGE_WIDTH = 704;
        public const int MAIN_IMAGE_HEIGHT = 576;
        public const int MAIN_IMAGE_COLOR_DEPTH = 4;
        public const int MAIN_IMAGE_HEADER_LENGTH = 54;
        /// <summary>
        /// 704 × 576 × 4 = 1622016 bytes, so a main file is 1622070 bytes.
        /// </summary>
        public const int MAIN_IMAGE_DATA_LENGTH = MAIN_IMAGE_WIDTH * MAIN_IMAGE_HEIGHT * MAIN_IMAGE_COLOR_DEPTH;
        public const int MAIN_IMAGE_FILE_LENGTH = MAIN_IMAGE_HEADER_LENGTH + MAIN_IMAGE_DATA_LENGTH;
        #endregion<--- constants...

        public ImageFileMaker(ImageType it)
        {
            m_it = it;
            // An ImageType other than MAIN or SUB leaves the buffer null.
            switch (m_it)
            {
                case ImageType.MAIN:
                    m_abImageBuf = new byte[MAIN_IMAGE_FILE_LENGTH];
                    break;
                case ImageType.SUB:
                    m_abImageBuf = new byte[SUB_IMAGE_FILE_LENGTH];
                    break;
            }
        }
        /// <summary>
        /// Returns the live array, not a copy, so later header and append calls change what a
        /// caller already holds.
        /// </summary>
        public byte[] ImageData { get { return m_abImageBuf; } }
        private void clear()
        {
            Array.Clear(m_abImageBuf, 0, m_abImageBuf.Length);
            IdxImageBuf = 0;
        }
        /// <summary>
        /// The header bytes are cached with their path and read again only when sHeaderPath
        /// changes. Without a reset, the header is written at the index already reached.
        /// </summary>
        public void addHeader(string sHeaderPath, bool IsReset)
        {
            if (IsReset) clear();
            string sHeaderPathname = sHeaderPath + "header.bin";

            if (m_sLastHeaderFilePath != sHeaderPathname)
            {
                #region>--- read header file...
                FileStream iFileStream = null;
                try
                {
                    int HeaderLength = (int)new FileInfo(sHeaderPathname).Length;
                    m_abLastHeader = new byte[HeaderLength];
                    iFileStream = new FileStream(sHeaderPathname, FileMode.Open, FileAccess.Read);
                    iFileStream.Read(m_abLastHeader, 0, HeaderLength);
                    m_sLastHeaderFilePath = sHeaderPathname;
                }
                catch (Exception e)
                {
                    // Clearing the cache makes the next call try the file again.
                    m_sLastHeaderFilePath = null;
                    m_abLastHeader = null;
                    Console.WriteLine(e.StackTrace);
                }
                finally
                {
                    if (iFileStream != null)
                    {
                        iFileStream.Close();
                        iFileStream = null;
                    }
                }
                #endregion<--- read header file...
            }
            #region>--- copy to the buffer...
            Array.Copy(m_abLastHeader, 0, m_abImageBuf, IdxImageBuf, m_abLastHeader.Length);
            IdxImageBuf += m_abLastHeader.Length;
            #endregion<--- copy to the buffer...
        }
        /// <summary>
        /// Copies the first WrittenLen bytes of abData at the current index, right after the last
        /// header; WrittenLen must fit in the space that is left.
        /// </summary>
        public void append(byte[] abData, int WrittenLen)
        {
            Array.Copy(abData, 0, m_abImageBuf, IdxImageBuf, WrittenLen);
        }

        private byte[] m_abImageBuf;
        private ImageType m_it;
        private int  IdxImageBuf = 0;
        private string m_sLastHeaderFilePath;
        private byte[] m_abLastHeader;
    }
}
