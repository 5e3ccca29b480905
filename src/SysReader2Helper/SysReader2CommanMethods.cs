using System;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MessagingHelper;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.SysReader2Helper
{
    /// <summary>
    /// EMAIL and MAIL items are Mail objects; an MboxMailInbox item is the path of an EML file.
    /// </summary>
    public enum MailItemType { EMAIL, MAIL, MboxMailInbox }

    public class SysReader2CommanMethods
    {
        /// <summary>
        /// Clears p_bKeep for a mail whose sent date lies outside the email filter's range.
        /// </summary>
        public void applyFilter(ref bool p_bKeep, GetParams p_objGetParams, object p_objItem, MailItemType p_eItemType)
        {
            ObjectFilterOptions objFilter = p_objGetParams.ObjectFilter;
            if (!objFilter.bIsEmailFilter)
                return;
            Mail objMail = p_objItem as Mail;
            if (p_eItemType == MailItemType.MboxMailInbox)
            {
                MailManipulator objMailManipulator = new MailManipulator();
                objMailManipulator.m_objMail = new Mail();
                objMailManipulator.MailHeaderPropertiesMappingUsingChilkat((string)p_objItem, null, null);
                objMail = objMailManipulator.m_objMail;
            }
            if ((objFilter.m_dtFromDate != default(DateTime) && objMail.SentOn < objFilter.m_dtFromDate)
                || (objFilter.m_dtToDate != default(DateTime) && objMail.SentOn > objFilter.m_dtToDate))
                p_bKeep = false;
        }
    }
}
