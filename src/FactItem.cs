/*
 * Holds one import item waiting for approval, built from a database row or from given values, and
 * carries the service request, response and outcome until the executor saves it.
 * SetApprovalSubscriber accepts name and address only for the item's own registration number.
 */
using System;
using System.Data;

namespace CBLWinService
{
    public class FactItem
    {
        public int mIdFactImport;
        public int mIdFactImportItem;
        public int mIdDocument;
        public int mIdDocumentItem;
        public int mPriority;
        public string mSubscriberIdent;
        public string mSubscriberName;
        public string mSubscriberAddress;
        /// <summary>
        /// Set only by SetApprovalSubscriber, so it is true only after a matching registration
        /// number was returned.
        /// </summary>
        public bool mApprovedInCBL;
        /// <summary>
        /// Set by the executor, not by this class; false until then.
        /// </summary>
        public bool mSuccesCBLContact;
        public string mRequestXml;
        public string mResponseXml;

        /// <summary>
        /// Name, address and both XML texts start as empty strings rather than null; both flags
        /// start false.
        /// </summary>
        public FactItem(int aIdFactImport, int aIdFactImportItem, int aIdDocument, int aIdDocumentItem,
                        int aPriority, string aSubscriberIdent)
        {
            mIdFactImport = aIdFactImport;
            mIdFactImportItem = aIdFactImportItem;
            mIdDocument = aIdDocument;
            mIdDocumentItem = aIdDocumentItem;
            mPriority = aPriority;
            mSubscriberIdent = aSubscriberIdent;
            mSubscriberName = string.Empty;
            mSubscriberAddress = string.Empty;
            mRequestXml = string.Empty;
            mResponseXml = string.Empty;

        }

        /// <summary>
        /// The five id and priority columns must hold integer text; a DBNull becomes an empty
        /// string, which Convert.ToInt32 rejects. A DBNull ident becomes an empty string.
        /// </summary>
        public FactItem(DataRow aRow)
        {
            mIdFactImport = Convert.ToInt32(aRow["IDFACTIMPORT"].ToString());
            mIdFactImportItem = Convert.ToInt32(aRow["IDFACTIMPORTITEM"].ToString());
            mIdDocument = Convert.ToInt32(aRow["IDDOCUMENT"].ToString());
            mIdDocumentItem = Convert.ToInt32(aRow["IDDOCUMENTITEM"].ToString());
            mPriority = Convert.ToInt32(aRow["PRIORITY"].ToString());
            mSubscriberIdent = aRow["SUBSCRIBERIDENT"].ToString();
            mSubscriberName = string.Empty;
            mSubscriberAddress = string.Empty;
            mRequestXml = string.Empty;
            mResponseXml = string.Empty;
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so e.g. a returned number with extra spaces
        /// is rejected; on a mismatch nothing changes and mApprovedInCBL stays false.
        /// </summary>
        public void SetApprovalSubscriber(string aSubscriberIdent, string aSubscriberName, string aSubscriberAddress)
        {
            if (!aSubscriberIdent.Equals(mSubscriberIdent)) throw new IndividualCblException("SubscriberIdentIsIncorrect",
                                                                    mIdFactImportItem);

            mSubscriberName = aSubscriberName;
            mSubscriberAddress = aSubscriberAddress;

            mApprovedInCBL = true;
        }


    }
}
