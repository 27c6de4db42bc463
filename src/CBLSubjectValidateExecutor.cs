using System;
using System.Data;
using System.Xml;

using Oracle.DataAccess.Client;

using CBLWinService.cblservice;


namespace CBLWinService
{
    /// <summary>
    /// Validates waiting subjects with the registry, retrying each up to the configured count, and
    /// saves either the result or an error record.
    /// </summary>
    public class CBLSubjectValidateExecutor
    {
        private OracleConnection mConn;

        private CBLService mCBLService;
        private SubjectParams mParams;

        private DataTable mItems;

        private Logger mLog;

        private bool mLogging = false;


        public CBLSubjectValidateExecutor(OracleConnection aConn, SubjectParams aParams)
        {
            mConn = aConn;

            mParams = aParams;

            mLogging = aParams.mSubjLogging;
            // This line overrides the configured flag, so logging is always on; the catch blocks
            // below also write to mLog without checking the flag.
            mLogging = true;

            if (mLogging) mLog = new Logger(mParams.mLogFilePath);

            mCBLService = new CBLService();
            mCBLService.Url = aParams.mWSAddress;
            mCBLService.Timeout = aParams.mWSTimeOut;
        }

        public void Execute()
        {
            mItems = FactImportDb.GetWaitingSubjects(mConn);
            SubjectItem fi;

            string c;
            bool fValid;
            DataRow drow;
            int iCnt;
            if (mLogging) mLog.Write("CBLSubjectValidateExecutor - GetWaitingSubjects : " + mItems.Rows.Count.ToString() + " records");
            foreach (DataRow dr in mItems.Rows)
            {
                drow = dr;
                fi = new SubjectItem(drow, mLog);

                iCnt = 0;

                // With mSubjCycleCnt at 0 or below no call is made and every subject is saved as
                // an error.
                while (iCnt < mParams.mSubjCycleCnt)
                {
                    c = null;
                    fValid = false;
                    if (mLogging) mLog.Write("CBLSubjectValidateExecutor - Validate IDSUBJECTVALIDATE = " + fi.mIdSubjectValidate.ToString() +
                                             " cnt = " + iCnt.ToString());

                    try
                    {
                        CBLProcessIn pi = new CBLProcessIn();
                        pi.AppID = new Guid(mParams.mAppId);
                        pi.ReasonID = Convert.ToInt32(mParams.mReasonId);
                        pi.ContractID = mParams.mContractId;
                        pi.RequestTypeID = new Guid(mParams.mSubjRequestTypeId);
                        pi.UserName = mParams.mCBLUserName;
                        pi.UserPass = mParams.mCBLPassword;

                        c = "A - ";
                        XmlDocument xmlRequest = new XmlDocument();
                        XmlElement el = xmlRequest.CreateElement("InputData");
                        xmlRequest.AppendChild(el);
                        XmlElement element1 = xmlRequest.CreateElement("CountryOfRegistration");
                        element1.InnerText = fi.mCountryReg;
                        el.AppendChild(element1);
                        XmlElement element2 = xmlRequest.CreateElement("RegistrationNumber");
                        element2.InnerText = fi.mSubscriberIdent;
                        el.AppendChild(element2);

                        c = "B - ";
                        pi.InputData = xmlRequest;

                        fi.mRequestXml = xmlRequest.OuterXml;
                        // Preset so that a call that throws, or a response without a Status, never
                        // leaves the return code from the previous attempt.
                        fi.mRetCode = "No_Response";

                        c = "C - ";
                        if (mLogging) mLog.Write("CBLSubjectValidateExecutor - Call service" + xmlRequest.OuterXml);
                        CBLProcessResult res = mCBLService.Process(pi);
                        c = "D - ";
                        if (mLogging) mLog.Write("CBLSubjectValidateExecutor - CBLProcessResult : Status=" + res.Status.ToString() +
                                                                                                 " Err=" + (res.Err == null ? "" : res.Err.Message));
                        fi.mRequestID = res.RequestID;

                        // A missing Result or RequestDate element throws NullReferenceException,
                        // which counts as a failed attempt and triggers a retry.
                        XmlNode node = res.ResultData.SelectSingleNode("Result");
                        fi.mRequestDate = node.SelectSingleNode("RequestDate").InnerText;
                        fi.mResponseDate =DateTime.Now.ToShortDateString();

                        XmlDocument xmlDocRes = new XmlDocument();
                        xmlDocRes.LoadXml(res.ResultData.OuterXml);
                        fi.mResponseXml = xmlDocRes.OuterXml;

                         c = "E - ";
                         // An empty Status leaves fValid false, so the attempt is repeated
                         // although the service answered.
                         if (!string.IsNullOrEmpty(node.SelectSingleNode("Status").InnerText))  {
                            c = "F - ";
                            fi.mIdStatus = Convert.ToInt64(node.SelectSingleNode("Status").InnerText);
                            // Only status 1 is accepted; any other status is recorded as an error
                            // and retried. res.Err is assumed set here, otherwise the catch
                            // handles the null.
                            if (fi.mIdStatus == 1) {
                                c = "G - ";
                                if (!string.IsNullOrEmpty(node.SelectSingleNode("Result").InnerText))   {
                                    fi.mRetCode = fi.GetResultCode(Convert.ToInt64(node.SelectSingleNode("Result").InnerText), false);
                                    c = "H - ";
                                    // Each partial result is optional; missing ones keep the
                                    // NoCheck default set by SubjectItem.
                                    if (node.SelectSingleNode("IBLResult") != null) fi.mResultCode["IBL"] = fi.GetResultCode(Convert.ToInt64(node.SelectSingleNode("IBLResult").InnerText), true);
                                    if (node.SelectSingleNode("CRPDPHStatusResult") != null) fi.mResultCode["CRPDPH"] = fi.GetResultCode(Convert.ToInt64(node.SelectSingleNode("CRPDPHStatusResult").InnerText), true);
                                    if (node.SelectSingleNode("CRIBISResult") != null) fi.mResultCode["CRIBIS"] = fi.GetResultCode(Convert.ToInt64(node.SelectSingleNode("CRIBISResult").InnerText), true);
                                    if (node.SelectSingleNode("IRResult") != null) fi.mResultCode["ISIR"] = fi.GetResultCode(Convert.ToInt64(node.SelectSingleNode("IRResult").InnerText), true);
                                }

                                c = "I - ";
                                fValid = true;
                            } else {
                                fi.mRetCode = "ISOR_Error";
                                fi.mErrLog = res.Err.Message;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        c = c + ex.Message;
                        fi.mRetCode = "CBL_Error";
                        fi.mResponseDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                        fi.mErrLog = ex.Message;

                        mLog.Write("CBLSubjectValidateExecutor - Error : " + c);
                    }

                    // A failure while saving is only logged; the loop still stops, so the subject
                    // is not retried and gets no error record.
                    if (fValid) {
                        try
                        {
                            if (mLogging) mLog.Write("CBLSubjectValidateExecutor - SaveSubject");
                            FactImportDb.SaveSubject(mConn, fi, "CBLSubjectValidateExecutor");
                        }
                        catch (Exception ex)
                        {
                            mLog.Write("CBLSubjectValidateExecutor - SaveSubject : " + ex.Message);
                        }

                        break;
                    }

                    // Example: with a count of 3, attempts run with iCnt 0, 1 and 2; after the
                    // third failure iCnt is 3 and the error record is saved.
                    iCnt++;
                }


                // Reached only when every attempt failed, because a successful attempt breaks out
                // with iCnt below the limit.
                if (iCnt >= mParams.mSubjCycleCnt) {
                    try
                    {
                        if (mLogging) mLog.Write("CBLSubjectValidateExecutor - SaveSubjectWithError");
                        FactImportDb.SaveSubjectWithError(mConn, fi, "CBLSubjectValidateExecutor");
                    }
                    catch (Exception ex)
                    {
                        mLog.Write("CBLSubjectValidateExecutor - SaveSubjectWithError : " + ex.Message);
                    }
                }

            }

        }

    }
}
