// Stand-in for MailBee.Mime.MailMessage, a commercial library that no registry serves: only the
// members this engine calls, loading and writing the message through MimeKit.
using System;
using System.IO;
using MimeKit;
using MimeKit.Utils;

namespace MailBee.Mime
{
    public class MailMessage : IDisposable
    {
        private MimeMessage m_objMessage;

        /// <summary>
        /// Date of the newest Received header, else MinValue.
        /// </summary>
        public DateTime DateReceived
        {
            get
            {
                string strReceived = m_objMessage.Headers[HeaderId.Received];
                if (strReceived != null && DateUtils.TryParse(strReceived.Substring(strReceived.LastIndexOf(';') + 1), out DateTimeOffset dtReceived))
                    return dtReceived.LocalDateTime;
                return DateTime.MinValue;
            }
        }

        public void LoadMessage(string p_strPath)
        {
            m_objMessage = MimeMessage.Load(new MemoryStream(File.ReadAllBytes(p_strPath)));
        }

        public void SaveMessage(string p_strPath)
        {
            m_objMessage.WriteTo(p_strPath);
        }

        public void Dispose()
        {
            m_objMessage = null;
        }
    }
}
