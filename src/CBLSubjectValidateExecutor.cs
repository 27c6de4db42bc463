/*
 * Validates waiting subjects against the CBL web service, trying each subject up to a configured
 * number of times. Execute loads the waiting subjects through FactImportDb, builds a SubjectItem
 * per row, and on each attempt sends country and registration number, then reads request date,
 * status and result codes from the response into the item. The first attempt that ends with status
 * 1 saves the subject and stops its loop; when no attempt succeeds, the item is saved with the
 * state left by its last attempt. The constructor and Execute share the service proxy, the
 * parameters and the logger.
 */
using System;
using System.Data;
using System.Xml;

using Oracle.DataAccess.Client;

using CBLWinService.cblservice;


namespace CBLWinService
{
    public class CBLSubjectValidateExecutor
    {
        /// <summary>
        /// Supplied by the caller and used for every FactImportDb call in Execute.
        /// </summary>
        private OracleConnection mConn;

        private CBLService mCBLService;
        private SubjectParams mParams;

        private DataTable mItems;

        private Logger mLog;

        private bool mLogging = false;


        /// <summary>
        /// The proxy and logger are set up as for approvals, but the settings come from
        /// SubjectParams.
        /// </summary>
        public CBLSubjectValidateExecutor(OracleConnection aConn, SubjectParams aParams)
        {
            mConn = aConn;

            mParams = aParams;

            mLogging = aParams.mSubjLogging;
            mLogging = true;

            if (mLogging) mLog = new Logger(mParams.mLogFilePath);

            mCBLService = new CBLService();
            mCBLService.Url = aParams.mWSAddress;
            mCBLService.Timeout = aParams.mWSTimeOut;
        }

        public void Execute()
        {
            // An exception from the SubjectItem constructor below is not caught here, so one
            // unreadable row ends the whole run.
            mItems = FactImportDb.GetWaitingSubjects(mConn);
            SubjectItem si;

            // step records the last stage reached, so the error log shows where an attempt failed.
            string step;
            bool fValid;
            int iCnt;
            if (mLogging) mLog.Write("CBLSubjectValidateExecutor - GetWaitingSubjects : " + mItems.Rows.Count.ToString() + " records");
            foreach (DataRow dr in mItems.Rows)
            {
                si = new SubjectItem(dr, mLog);

                iCnt = 0;

                // Each pass is one attempt; e.g. with mSubjCycleCnt = 3 a subject is tried at most
                // three times, and iCnt reaches 3 only if none of them succeeded.
                while (iCnt < mParams.mSubjCycleCnt)
                {
                    // Reset for each attempt, while values written onto si by an earlier attempt
                    // stay until overwritten.
                    step = null;
                    fValid = false;
                    if (mLogging) mLog.Write("CBLSubjectValidateExecutor - Validate IDSUBJECTVALIDATE = " + si.mIdSubjectValidate.ToString() +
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

                        step = "A - ";
                        XmlDocument xmlRequest = new XmlDocument();
                        XmlElement inputData = xmlRequest.CreateElement("InputData");
                        xmlRequest.AppendChild(inputData);
                        XmlElement countryOfRegistration = xmlRequest.CreateElement("CountryOfRegistration");
                        countryOfRegistration.InnerText = si.mCountryReg;
                        inputData.AppendChild(countryOfRegistration);
                        XmlElement registrationNumber = xmlRequest.CreateElement("RegistrationNumber");
                        registrationNumber.InnerText = si.mSubscriberIdent;
                        inputData.AppendChild(registrationNumber);

                        step = "B - ";
                        pi.InputData = xmlRequest;

                        si.mRequestXml = xmlRequest.OuterXml;
                        // This code survives only when the response has an empty Status, because
                        // that path neither throws nor sets another code.
                        si.mRetCode = "No_Response";

                        step = "C - ";
                        if (mLogging) mLog.Write("CBLSubjectValidateExecutor - Call service" + xmlRequest.OuterXml);
                        CBLProcessResult res = mCBLService.Process(pi);
                        step = "D - ";
                        if (mLogging) mLog.Write("CBLSubjectValidateExecutor - CBLProcessResult : Status=" + res.Status.ToString() +
                                                                                                 " Err=" + (res.Err == null ? "" : res.Err.Message));
                        si.mRequestID = res.RequestID;

                        // The response must contain a Result element with a RequestDate child; if
                        // either is missing, the access throws and the attempt ends in the catch.
                        XmlNode node = res.ResultData.SelectSingleNode("Result");
                        si.mRequestDate = node.SelectSingleNode("RequestDate").InnerText;
                        // Here only the date is stored, while the error path stores date and time.
                        si.mResponseDate =DateTime.Now.ToShortDateString();

                        XmlDocument xmlDocRes = new XmlDocument();
                        xmlDocRes.LoadXml(res.ResultData.OuterXml);
                        si.mResponseXml = xmlDocRes.OuterXml;

                         step = "E - ";
                         // An empty Status neither throws nor sets fValid, so the attempt is
                         // simply repeated.
                         if (!string.IsNullOrEmpty(node.SelectSingleNode("Status").InnerText))  {
                            step = "F - ";
                            // Non-numeric status text throws, which ends the attempt as CBL_Error.
                            si.mIdStatus = Convert.ToInt64(node.SelectSingleNode("Status").InnerText);
                            if (si.mIdStatus == 1) {
                                step = "G - ";
                                if (!string.IsNullOrEmpty(node.SelectSingleNode("Result").InnerText))   {
                                    // The overall code uses the short names, e.g. 0 gives CBL_OK
                                    // and 2 gives CBL_Warning; an unknown value gives an empty
                                    // string.
                                    si.mRetCode = si.GetResultCode(Convert.ToInt64(node.SelectSingleNode("Result").InnerText), false);
                                    step = "H - ";
                                    // Each sub-result replaces its CBL_Result_NoCheck default only
                                    // when its element is present; e.g. IRResult 1 is stored under
                                    // key ISIR as CBL_Result_Cutoff.
                                    if (node.SelectSingleNode("IBLResult") != null) si.mResultCode["IBL"] = si.GetResultCode(Convert.ToInt64(node.SelectSingleNode("IBLResult").InnerText), true);
                                    if (node.SelectSingleNode("CRPDPHStatusResult") != null) si.mResultCode["CRPDPH"] = si.GetResultCode(Convert.ToInt64(node.SelectSingleNode("CRPDPHStatusResult").InnerText), true);
                                    if (node.SelectSingleNode("CRIBISResult") != null) si.mResultCode["CRIBIS"] = si.GetResultCode(Convert.ToInt64(node.SelectSingleNode("CRIBISResult").InnerText), true);
                                    if (node.SelectSingleNode("IRResult") != null) si.mResultCode["ISIR"] = si.GetResultCode(Convert.ToInt64(node.SelectSingleNode("IRResult").InnerText), true);
                                }

                                step = "I - ";
                                fValid = true;
                            } else {
                                // A status other than 1 records the error without throwing, so the
                                // loop tries again.
                                si.mRetCode = "ISOR_Error";
                                si.mErrLog = res.Err.Message;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The log gets the step marker followed by the error text, e.g. "D - "
                        // plus the message when reading the service result fails.
                        step = step + ex.Message;
                        si.mRetCode = "CBL_Error";
                        si.mResponseDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                        si.mErrLog = ex.Message;

                        mLog.Write("CBLSubjectValidateExecutor - Error : " + step);
                    }

                    // A failed save is only logged, and the loop still breaks, so the subject is
                    // neither retried nor saved with error.
                    if (fValid) {
                        try
                        {
                            if (mLogging) mLog.Write("CBLSubjectValidateExecutor - SaveSubject");
                            FactImportDb.SaveSubject(mConn, si, "CBLSubjectValidateExecutor");
                        }
                        catch (Exception ex)
                        {
                            mLog.Write("CBLSubjectValidateExecutor - SaveSubject : " + ex.Message);
                        }

                        break;
                    }

                    iCnt++;
                }


                // True only when every attempt failed, or when mSubjCycleCnt is zero or less and
                // the loop never ran.
                if (iCnt >= mParams.mSubjCycleCnt) {
                    try
                    {
                        if (mLogging) mLog.Write("CBLSubjectValidateExecutor - SaveSubjectWithError");
                        FactImportDb.SaveSubjectWithError(mConn, si, "CBLSubjectValidateExecutor");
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
