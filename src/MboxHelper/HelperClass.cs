using System;
using System.IO;
using log4net;
using TORTEZA.MemoryMappedFiles;

namespace TORTEZA.MboxHelper
{
    /// <summary>
    /// The reader's current source file and destination folder, and reads of the source.
    /// </summary>
    public class HelperClass
    {
        public string m_strSourceFilePath;
        /// <summary>Kept with a trailing directory separator: file names are appended to it.</summary>
        public string m_strDestinationPath;
        public ILog m_objLogFile = LogManager.GetLogger(typeof(HelperClass));
        private CFile m_objSourceFile;

        public void SetSourceFilePath(ref string p_strSourceFilePath)
        {
            m_strSourceFilePath = p_strSourceFilePath;
        }

        public void SetDestinationFilePath(ref string p_strDestinationPath)
        {
            m_strDestinationPath = p_strDestinationPath;
            if (!string.IsNullOrEmpty(m_strDestinationPath) && !m_strDestinationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                m_strDestinationPath += Path.DirectorySeparatorChar;
        }

        public string GetSourceFilePath()
        {
            return m_strSourceFilePath;
        }

        public string GetDestinationPath()
        {
            return m_strDestinationPath;
        }

        /// <summary>
        /// Size of the source file, or -1 when the source is not a file.
        /// </summary>
        public long GetFileSize()
        {
            return File.Exists(m_strSourceFilePath) ? new FileInfo(m_strSourceFilePath).Length : -1;
        }

        public string GetNameFromSourceFilePath()
        {
            return Path.GetFileName(m_strSourceFilePath);
        }

        public string GetNameFromSourceFilePath(ref string p_strPath)
        {
            return Path.GetFileName(p_strPath);
        }

        public bool OpenFile(ref string p_strSourceFilePath)
        {
            CloseFile();
            m_strSourceFilePath = p_strSourceFilePath;
            m_objSourceFile = new CFile(p_strSourceFilePath);
            return m_objSourceFile.OpenFile();
        }

        public bool CloseFile()
        {
            if (m_objSourceFile != null)
                m_objSourceFile.Dispose();
            m_objSourceFile = null;
            return true;
        }

        public bool ReadData(out byte[] p_bytData, ref long p_lOffset, ref int p_iSize)
        {
            return m_objSourceFile.ReadData(out p_bytData, (ulong)p_lOffset, (uint)p_iSize);
        }

        /// <summary>
        /// The offset as a percentage of the source file's size; -1 when the source is not a file.
        /// </summary>
        public int CalculatePercentage(ref long p_lOffset)
        {
            long lFileSize = GetFileSize();
            if (lFileSize <= 0)
                return -1;
            return (int)(p_lOffset * 100 / lFileSize);
        }
    }
}
