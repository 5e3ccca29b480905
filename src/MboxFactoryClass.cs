/*
 * Creates MailAnalyser readers for the reader framework through IReaderFactory2. Each overload
 * passes either a source path, destination path and key, or deserialisation parameters, to a
 * MailAnalyser constructor. The CreateParam overload chooses between these by whether a
 * deserialise file path is given. Sessions are not supported.
 */
using System;
using TORTEZA.MailExaminerCommon;
using TORTEZA.Reader.Reader2;
using TORTEZA.Reader;

namespace TORTEZA.MboxEngine
{
    public class MboxFactoryClass : IReaderFactory2
    {
        /// <summary>
        /// The file type argument is not passed on, so this builds the same reader as the next
        /// overload.
        /// </summary>
        public override IReader CreateInstance(String p_strSourcePath, String p_strDestFolderPath, String p_strFileType, String p_strkey)
        {
            return new MailAnalyser(p_strSourcePath, p_strDestFolderPath, p_strkey);
        }

        public override IReader CreateInstance(String p_strSourcePath, String p_strDestFolderPath, String p_strkey)
        {
            return new MailAnalyser(p_strSourcePath, p_strDestFolderPath, p_strkey);
        }

        public override IReader CreateInstance(DeSerialiseParams p_objDeSerialiseParams, String p_strkey)
        {
            return new MailAnalyser(p_objDeSerialiseParams, p_strkey);
        }

        public override IReader2 CreateInstance(CreateParam p_objCreateInstanceParams, String p_strkey)
        {
            // Without a deserialise file, a new reader needs both a source and a destination; if
            // either is null or empty the result is null.
            if (String.IsNullOrEmpty(p_objCreateInstanceParams.m_strDeSerialiseFilePath))
            {
                if (!String.IsNullOrEmpty(p_objCreateInstanceParams.m_strDestinationPath) && !String.IsNullOrEmpty(p_objCreateInstanceParams.m_strSourcePath))
                {
                    return (new MailAnalyser(p_objCreateInstanceParams.m_strSourcePath, p_objCreateInstanceParams.m_strDestinationPath, p_strkey));
                }
                else
                    return (null);
            }
            else
            {
                // The value is filled field by field without construction, which C# allows only
                // for a struct, and the compiler then requires every field to be set before it is
                // passed.
                DeSerialiseParams f_objDeSerialiseParams;
                f_objDeSerialiseParams.m_strDeserialiseFilePath = p_objCreateInstanceParams.m_strDeSerialiseFilePath;
                f_objDeSerialiseParams.m_strSourcePath = p_objCreateInstanceParams.m_strSourcePath;
                f_objDeSerialiseParams.m_strDestinationPath = p_objCreateInstanceParams.m_strDestinationPath;
                f_objDeSerialiseParams.m_strType = p_objCreateInstanceParams.m_strFileType;
                return new MailAnalyser(f_objDeSerialiseParams, p_strkey);
            }
        }

        public override Object InitialiseSession()
        {
            // Every call throws, so no caller gets a session object from this factory.
            throw new NotSupportedException();
        }
    }
}
