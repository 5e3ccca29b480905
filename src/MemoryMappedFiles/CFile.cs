using System;
using System.IO;

namespace TORTEZA.MemoryMappedFiles
{
    /// <summary>
    /// Reads byte ranges of one file. Creating it opens nothing; a disposed CFile opens again on
    /// the next OpenFile, since the engine pools and reuses them.
    /// </summary>
    public class CFile : IDisposable
    {
        private readonly string m_strPath;
        private FileStream m_objStream;
        private readonly object m_objLock = new object();

        public CFile(string p_strPath)
        {
            m_strPath = p_strPath;
        }

        /// <summary>
        /// True when the file is open, also when it already was.
        /// </summary>
        public bool OpenFile()
        {
            lock (m_objLock)
            {
                try
                {
                    if (m_objStream == null)
                        m_objStream = new FileStream(m_strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads p_uiSize bytes from p_ulOffset, fewer at the end of the file. False when the file
        /// is not open or nothing is left to read there.
        /// </summary>
        public bool ReadData(out byte[] p_bytData, ulong p_ulOffset, uint p_uiSize)
        {
            p_bytData = null;
            lock (m_objLock)
            {
                if (m_objStream == null || (long)p_ulOffset >= m_objStream.Length)
                    return false;
                byte[] bytData = new byte[Math.Min(p_uiSize, m_objStream.Length - (long)p_ulOffset)];
                m_objStream.Seek((long)p_ulOffset, SeekOrigin.Begin);
                m_objStream.ReadExactly(bytData, 0, bytData.Length);
                p_bytData = bytData;
                return bytData.Length > 0;
            }
        }

        public bool CloseFile()
        {
            Dispose();
            return true;
        }

        public void Dispose()
        {
            lock (m_objLock)
            {
                if (m_objStream != null)
                    m_objStream.Dispose();
                m_objStream = null;
            }
        }
    }
}
