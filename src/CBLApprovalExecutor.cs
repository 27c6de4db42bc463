/*
 * Checks each waiting import item's registration number against the remote CBL web service and
 * stores the outcome. The constructor keeps the connection and parameters and sets up the service
 * proxy and an optional logger. Execute loads the waiting rows through FactImportDb, sends one
 * request per row, reads name and address from the response when a match is found, and saves every
 * item. When a save returns a nonzero user id and the item's document has no waiting items left,
 * SendEmail mails that user a summary of the import's failed items.
 */
using CBLWinService.cblservice;
using Oracle.DataAccess.Client;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;

namespace CBLWinService
{
    public class CBLApprovalExecutor
    {
        /// <summary>
        /// Used by every FactImportDb call in Execute and SendEmail; the caller supplies it, and
        /// nothing here opens or closes it.
        /// </summary>
        private OracleConnection mConn;

        private CBLService mCBLService;
        private Params mParams;

        /// <summary>
        /// Replaced by each Execute call with the rows waiting at that moment.
        /// </summary>
        private DataTable mItems;

        private Logger mLog;

        /// <summary>
        /// When false, mLog stays null, so every log write in this class is guarded by this flag.
        /// </summary>
        private bool mLogging = false;


        /// <summary>
        /// Proxy address and timeout come from aParams; the logger is only created when the logging
        /// parameter is set.
        /// </summary>
        public CBLApprovalExecutor(OracleConnection aConn, Params aParams)
        {
            mConn = aConn;

            mParams = aParams;

            mLogging = aParams.mLogging;
            if (mLogging) mLog = new Logger(mParams.mLogFilePath);

            mCBLService = new CBLService();
            mCBLService.Url = aParams.mWSAddress;
            mCBLService.Timeout = aParams.mWSTimeOut;

        }

        /// <summary>
        /// Rows are handled one at a time, and each row's save comes before the waiting-items check
        /// for its document, so the mail decision sees that row already saved.
        /// </summary>
        public void Execute()
        {
            mItems = FactImportDb.GetWaitingItems(mConn);
            FactItem fi;

            int idUserTo;
            string message;
            int idDoc;
            foreach (DataRow dr in mItems.Rows)
            {
                fi = new FactItem(dr);


                // Reset for every row so values from the previous row never reach this row's save.
                idUserTo = 0;
                message = null;
                // Document id read from the row; it is used only for the end-of-document check
                // below.
                idDoc = Convert.ToInt32(dr["IDDOCUMENT"].ToString());

                // An empty ident (a DBNull column also reads as empty) skips the service call, but
                // the item is still saved below.
                if (fi.mSubscriberIdent != string.Empty)    {
                    try
                    {
                        CBLProcessIn pi = new CBLProcessIn();
                        // A malformed GUID or non-numeric reason throws here while message is
                        // still null, so the saved status text is just the exception message.
                        pi.AppID = new Guid(mParams.mAppId);
                        pi.ReasonID = Convert.ToInt32(mParams.mReasonId);
                        pi.ContractID = mParams.mContractId;
                        pi.RequestTypeID = new Guid(mParams.mRequestTypeId);
                        pi.UserName = mParams.mCBLUserName;
                        pi.UserPass = mParams.mCBLPassword;

                        // The request body is a single InputData element with one
                        // RegistrationNumber child, e.g.
                        // <InputData><RegistrationNumber>12345678</RegistrationNumber></InputData>.
                        XmlDocument xmlRequest = new XmlDocument();
                        XmlElement inputData = xmlRequest.CreateElement("InputData");
                        xmlRequest.AppendChild(inputData);
                        XmlElement registrationNumber = xmlRequest.CreateElement("RegistrationNumber");
                        registrationNumber.InnerText = fi.mSubscriberIdent;
                        inputData.AppendChild(registrationNumber);

                        pi.InputData = xmlRequest;

                        // Stored before the call so the request text is saved even when Process
                        // throws.
                        fi.mRequestXml = xmlRequest.OuterXml;

                        CBLProcessResult res = mCBLService.Process(pi);

                        XmlDocument xmlDocRes = new XmlDocument();
                        // message holds the last step reached; on an exception the step marker plus
                        // the error text is saved as the item's status text.
                        message = "A-";
                        // Reloading the result is how its XML text is obtained for the stored
                        // response.
                        xmlDocRes.LoadXml(res.ResultData.OuterXml);
                        fi.mResponseXml = xmlDocRes.OuterXml;


                        message = "B-";
                        // If this path is missing, node is null and the next read throws, so the
                        // saved status becomes "1-" followed by the error text.
                        XmlNode node = res.ResultData.SelectSingleNode("ALBERTINAData/ALBERTINA/Response");

                        message = "1-";
                        string findResult = node.SelectSingleNode("findResult").InnerText;
                        message = "2-";
                        // Only "1" fills name and address; any other value still ends as a
                        // successful contact, with mApprovedInCBL left false.
                        if (findResult == "1")
                        {
                            message = "3-";
                            // The address is built as Street, then a comma, then Zip and City,
                            // e.g. "Main 1, 11000 Brno"; a returned registration number that
                            // differs from the item's makes this throw, saving status "3-" plus
                            // the error.
                            fi.SetApprovalSubscriber( node.SelectSingleNode("RegistrationNumber").InnerText,
                                        node.SelectSingleNode("TradeName").InnerText,
                                        node.SelectSingleNode("Street").InnerText
                                        + ", "
                                        + node.SelectSingleNode("Zip").InnerText
                                        + " "
                                        + node.SelectSingleNode("City").InnerText);
                            message = "4-";
                        }

                        // Reached only after every step above succeeded; after an exception the
                        // flag stays false and the item is saved as not contacted.
                        fi.mSuccesCBLContact = true;
                        message = "OK";
                    }
                    catch (Exception ex)
                    {
                        message = message + ex.Message;

                        if (mLogging) mLog.Write(ex.Message);
                    }
                } else {
                // v případě, že identifikační číslo nebylo importováno musí se nastavit tento příznak,
                // jinak se import nebude moci úspěšně dokončit :)

                    fi.mRequestXml = "NONE";
                    fi.mResponseXml = "NONE";
                    fi.mSuccesCBLContact = true;
                    message = "Subscriber without ident number can not be approved!";
                }


                // Every row reaches this save, whichever branch ran; the status text is "OK", a
                // step marker with an error, or the fixed text for a missing ident.
                idUserTo = FactImportDb.SaveApprovedItem(mConn, fi.mIdFactImportItem, fi.mSuccesCBLContact,
                    fi.mSubscriberIdent, fi.mSubscriberName, fi.mSubscriberAddress,
                    fi.mApprovedInCBL, fi.mRequestXml, fi.mResponseXml, message, DateTime.Now);

                // A zero user id skips mailing; otherwise mail goes out only when no waiting items
                // of this document remain.
                if (idUserTo != 0 && !FactImportDb.ExistAnyWaitingFactImportItems(mConn, idDoc))
                {
                    SendEmail(idUserTo, fi.mIdFactImport);
                }
            }

        }


        /// <summary>
        /// Looks up the user's address, lists the import's failed items as ident and name separated
        /// by a tab, one per line, and sends the text through the configured SMTP server; a missing
        /// address or a failed send is only logged.
        /// </summary>
        public void SendEmail(int aIdUserTo, int aIdFactImport)
        {
            System.Web.Mail.MailMessage msg = new System.Web.Mail.MailMessage();

            string email = FactImportDb.GetUserEmail(mConn, aIdUserTo);

            // An empty address ends the method without sending.
            if (email == string.Empty) {
                if (mLogging) mLog.Write("User e-mail Not Found. IdFactImport = " + aIdFactImport);
                return;
            }
            
            string s;

            // Whether any failed rows exist decides between the itemised body and the short
            // completion text.
            DataTable dtFailed = FactImportDb.GetFailedItems(mConn, aIdFactImport);

            if (dtFailed.Rows.Count > 0)
            {
                StringBuilder strB = new StringBuilder("Zpracování Vašeho požadavku na ověření dat v seznamu odběratelů bylo dokončeno.\n");

                if (dtFailed.Rows.Count > 0)
                {
                    strB.Append("Následující položky se nepodařilo ověřit:\n\n");
                    foreach (DataRow dr in dtFailed.Rows)
                    {
                        strB.Append(dr["SUBSCRIBERIDENT"]);
                        strB.Append("\t");
                        strB.Append(dr["SUBSCRIBERNAME"]);
                        strB.Append("\n");
                    }
                }
                else
                {
                    strB.Append("Byly ověřeny všechny požadované položky.\n");
                }

                s = strB.ToString();
            }
            else
            {
                s = "Zpracování Vašeho požadavku na ověření importovaných dat bylo dokončeno bez chyb.";
            }


            msg.From = mParams.mEmailFromAddress;
            msg.To = email;
            msg.Subject = "Informace o dokončení požadavku";
            msg.Body = s;

            // SmtpServer is a static setting of SmtpMail, so it applies to every send in the
            // process.
            System.Web.Mail.SmtpMail.SmtpServer = mParams.mSmtpServer;

            // A send failure is logged and swallowed, so Execute goes on with the next row.
            try
            {
                System.Web.Mail.SmtpMail.Send(msg);
            }
            catch (Exception ex)
            {
                if (mLogging) mLog.Write(ex.Message + " / Email was not sended to IdUser " + aIdUserTo);
            }
        }


    }
}
