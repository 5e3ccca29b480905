using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Utils;
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.MessagingHelper
{
    public delegate void AttachmentFound1(object p_objAttachment);

    /// <summary>
    /// Maps a message (EML file or bytes, an mbox "From " line may lead it) into m_objMail, finds
    /// and saves its attachments, and writes a mail back as EML.
    /// </summary>
    public class MailManipulator
    {
        public Mail m_objMail;
        public event AttachmentFound1 eGetAttachment;

        public void MailHeaderPropertiesMapping(string p_strEmlPath, string p_strFolderPath, string p_strDestPath, AttachFilterOptions p_objAttachFilter)
        {
            MailHeaderPropertiesMappingUsingChilkat(p_strEmlPath, p_strFolderPath, p_strDestPath);
        }

        public void MailHeaderPropertiesMappingUsingChilkat(string p_strEmlPath, string p_strFolderPath, string p_strDestPath)
        {
            MapMessage(LoadFile(p_strEmlPath));
        }

        public void MailHeaderPropertiesMappingUsingChilkat(byte[] p_bytEml, string p_strFolderPath, string p_strDestPath)
        {
            MapMessage(MimeMessage.Load(new MemoryStream(p_bytEml)));
        }

        /// <summary>
        /// Loads the whole file first, so the message may be written back to the same path.
        /// </summary>
        private static MimeMessage LoadFile(string p_strEmlPath)
        {
            return MimeMessage.Load(new MemoryStream(File.ReadAllBytes(p_strEmlPath)));
        }

        /// <summary>
        /// Fills the header, dates and bodies, and reports each attachment with an id that names
        /// the mail and the attachment's position.
        /// </summary>
        private void MapMessage(MimeMessage p_objMessage)
        {
            StringBuilder objHeader = new StringBuilder();
            foreach (Header objField in p_objMessage.Headers)
                objHeader.Append(objField.Field).Append(": ").Append(objField.Value).Append("\r\n");
            m_objMail.TransportMessageHeader = objHeader.ToString();
            m_objMail.SentOn = p_objMessage.Headers.Contains(HeaderId.Date) ? p_objMessage.Date.LocalDateTime : DateTime.MinValue;
            m_objMail.ReceivedDateTime = DateTime.MinValue;
            string strReceived = p_objMessage.Headers[HeaderId.Received];
            if (strReceived != null && DateUtils.TryParse(strReceived.Substring(strReceived.LastIndexOf(';') + 1), out DateTimeOffset dtReceived))
                m_objMail.ReceivedDateTime = dtReceived.LocalDateTime;
            m_objMail.Body = p_objMessage.TextBody ?? "";
            m_objMail.HTMLBody = p_objMessage.HtmlBody ?? "";
            int iIndex = 0;
            foreach (MimeEntity objEntity in p_objMessage.Attachments)
            {
                AttachmentID objAttachmentID = new AttachmentID();
                objAttachmentID.m_strAttachmentID = iIndex++.ToString();
                objAttachmentID.m_objItemID = m_objMail.m_objMailID;
                Attachment objAttachment = NewAttachment(objEntity, objAttachmentID);
                if (eGetAttachment != null)
                    eGetAttachment(objAttachment);
            }
        }

        private Attachment NewAttachment(MimeEntity p_objEntity, AttachmentID p_objAttachmentID)
        {
            Attachment objAttachment = new Attachment();
            objAttachment.m_objAttachmentID = p_objAttachmentID;
            objAttachment.m_strFileName = p_objEntity.ContentDisposition?.FileName ?? p_objEntity.ContentType.Name ?? ("attachment" + p_objAttachmentID.m_strAttachmentID);
            return objAttachment;
        }

        public Attachment GetAttachment(string p_strEmlPath, AttachmentID p_objAttachmentID, string p_strFolderPath, string p_strDestPath)
        {
            return GetAttachmentUsingChilkat(p_strEmlPath, p_objAttachmentID, p_strFolderPath, p_strDestPath);
        }

        /// <summary>
        /// Saves the attachment at the id's position into the destination folder; null when the
        /// mail has no such attachment.
        /// </summary>
        public Attachment GetAttachmentUsingChilkat(string p_strEmlPath, AttachmentID p_objAttachmentID, string p_strFolderPath, string p_strDestPath)
        {
            MimeMessage objMessage = LoadFile(p_strEmlPath);
            MimeEntity objEntity = objMessage.Attachments.ElementAtOrDefault(int.Parse(p_objAttachmentID.m_strAttachmentID));
            if (objEntity == null)
                return null;
            Attachment objAttachment = NewAttachment(objEntity, p_objAttachmentID);
            objAttachment.m_strFilePath = Path.Combine(p_strDestPath, Path.GetFileName(objAttachment.m_strFileName));
            using (FileStream objStream = File.Create(objAttachment.m_strFilePath))
            {
                if (objEntity is MessagePart objMessagePart)
                    objMessagePart.Message.WriteTo(objStream);
                else
                    ((MimePart)objEntity).Content.DecodeTo(objStream);
            }
            return objAttachment;
        }

        /// <summary>
        /// Writes the mail as an EML file at p_strEmlPath with its Date taken from SentOn: from its
        /// EML file when it has one, else from its header and bodies.
        /// </summary>
        public void convertEmailItemToEml(ref Mail p_objMail, string p_strEmlPath, string p_strDestPath)
        {
            MimeMessage objMessage;
            if (File.Exists(p_objMail.m_strEMLFilePath))
                objMessage = LoadFile(p_objMail.m_strEMLFilePath);
            else
            {
                objMessage = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(p_objMail.TransportMessageHeader + "\r\n")));
                BodyBuilder objBody = new BodyBuilder();
                objBody.TextBody = p_objMail.Body;
                objBody.HtmlBody = p_objMail.HTMLBody;
                objMessage.Body = objBody.ToMessageBody();
            }
            objMessage.Date = p_objMail.SentOn;
            objMessage.WriteTo(p_strEmlPath);
            p_objMail.m_strEMLFilePath = p_strEmlPath;
        }
    }
}
