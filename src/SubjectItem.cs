/*
 * Carries one subject to be validated, from its database row through the service exchange to the
 * save. The constructor reads the identifiers and LOOPCNT from the row and starts every sub-result
 * at CBL_Result_NoCheck. The executor then fills in dates, status, codes and XML on each attempt.
 * GetResultCode turns the service's numeric results into the text codes stored on the item.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace CBLWinService
{
    public class SubjectItem
    {
        private string _mCountryReg;
        public string mCountryReg {
            get { return _mCountryReg; }
            set { _mCountryReg = value; }
        }

        private string _mSubscriberIdent;
        public string mSubscriberIdent {
            get { return _mSubscriberIdent; }
            set { _mSubscriberIdent = value; }
        }

        private long _mCnt;
        public long mCnt {
            get { return _mCnt; }
            set { _mCnt = value; }
        }

        private long _mIdAuditSubject;
        public long mIdAuditSubject {
            get { return _mIdAuditSubject; }
            set { _mIdAuditSubject = value; }
        }

        private long _mIdSnapshot;
        public long mIdSnapshot {
            get { return _mIdSnapshot; }
            set { _mIdSnapshot = value; }
        }

        private long _mIdAudit;
        public long mIdAudit {
            get { return _mIdAudit; }
            set { _mIdAudit = value; }
        }

        /// <summary>
        /// Null when the IDAUDITOLD column holds DBNull.
        /// </summary>
        private long? _mIdAuditOld;
        public long? mIdAuditOld {
            get { return _mIdAuditOld; }
            set { _mIdAuditOld = value; }
        }

        private long _mRequestID;
        public long mRequestID {
            get { return _mRequestID; }
            set { _mRequestID = value; }
        }

        private string _mRequestDate;
        public string mRequestDate {
            get { return _mRequestDate; }
            set { _mRequestDate = value; }
        }

        private string _mResponseDate;
        public string mResponseDate {
            get { return _mResponseDate; }
            set { _mResponseDate = value; }
        }

        private long _mIdStatus;
        public long mIdStatus {
            get { return _mIdStatus; }
            set { _mIdStatus = value; }
        }

        /// <summary>
        /// The subject's overall code: a GetResultCode value, or one of the fixed markers the
        /// executor sets.
        /// </summary>
        private string _mRetCode;
        public string mRetCode {
            get { return _mRetCode; }
            set { _mRetCode = value; }
        }

        /// <summary>
        /// Keys IBL, CRPDPH, CRIBIS and ISIR are created by the constructor; the executor only
        /// overwrites these existing keys.
        /// </summary>
        private Dictionary<string, string> _mResultCode;
        public Dictionary<string, string> mResultCode {
            get { return _mResultCode; }
            set { _mResultCode = value; }
        }

        private string _mRequestXml;
        public string mRequestXml {
            get { return _mRequestXml; }
            set { _mRequestXml = value; }
        }

        private string _mResponseXml;
        public string mResponseXml {
            get { return _mResponseXml; }
            set { _mResponseXml = value; }
        }

        /// <summary>
        /// Holds the message of the last error, either from an exception or from the service
        /// result.
        /// </summary>
        private string _mErrLog;
        public string mErrLog {
            get { return _mErrLog; }
            set { _mErrLog = value; }
        }

        private long _mIdSubjectValidate;
        public long mIdSubjectValidate {
            get { return _mIdSubjectValidate; }
            set { _mIdSubjectValidate = value; }
        }

        /// <summary>
        /// Any failure while reading a column is logged with that column's name and rethrown as a
        /// new generic exception, so the original exception type is not passed on; aLog must not be
        /// null on that path.
        /// </summary>
        public SubjectItem(DataRow aRow, Logger aLog)
        {
            string column;

            Dictionary<string, string> r = new Dictionary<string, string>();
            r.Add("IBL", "CBL_Result_NoCheck");
            r.Add("CRPDPH", "CBL_Result_NoCheck");
            r.Add("CRIBIS", "CBL_Result_NoCheck");
            r.Add("ISIR", "CBL_Result_NoCheck");

            mResultCode = r;

            // column names the column being read, so the log shows which column failed to convert.
            column = "COUNTRY";

            try  {
                mCountryReg = aRow["COUNTRY"].ToString();
                column = "IDENTNUMBER";
                mSubscriberIdent = aRow["IDENTNUMBER"].ToString();
                column = "IDSUBJECTVALIDATE";
                mIdSubjectValidate = Convert.ToInt64(aRow["IDSUBJECTVALIDATE"].ToString());
                column = "IDAUDITSUBJECT";
                mIdAuditSubject = Convert.ToInt64(aRow["IDAUDITSUBJECT"].ToString());
                column = "IDSNAPSHOT";
                mIdSnapshot = Convert.ToInt64(aRow["IDSNAPSHOT"].ToString());
                column = "IDAUDIT";
                mIdAudit = Convert.ToInt64(aRow["IDAUDIT"].ToString());
                column = "IDAUDITOLD";
                // Only IDAUDITOLD is checked for DBNull; a DBNull in the other numeric columns
                // becomes empty text, which Convert.ToInt64 rejects.
                if (aRow["IDAUDITOLD"] != DBNull.Value) mIdAuditOld = Convert.ToInt64(aRow["IDAUDITOLD"].ToString()); else mIdAuditOld = null;
                column = "LOOPCNT";
                mCnt = Convert.ToInt64(aRow["LOOPCNT"].ToString());
                // "NONE" stays in both XML fields until an attempt builds the request.
                mRequestXml = "NONE";
                mResponseXml = "NONE";
            }
            catch (Exception ex) {
                aLog.Write("CBLSubjectValidateExecutor - SubjectItem  " + column + " - " + ex.Message);
                throw new Exception("CBLSubjectValidateExecutor - SubjectItem CBLError");
            }
        }


        /// <summary>
        /// aIsItem selects the sub-result names (CBL_Result_...) or the overall names (CBL_...).
        /// E.g. 1 gives CBL_Result_Cutoff for a sub-result and CBL_Cutoff overall; an unmatched
        /// value such as 3 gives CBL_Result_NoCheck for a sub-result but an empty string overall.
        /// </summary>
        public string GetResultCode(long aResVal, bool aIsItem)
        {
            string v = string.Empty;

            switch (aResVal) {
                case 0:                     v = aIsItem ? "CBL_Result_OK"       : "CBL_OK";
                                            break;
                case 1:                     v = aIsItem ? "CBL_Result_Cutoff"   : "CBL_Cutoff";
                                            break;
                case 2:                     v = aIsItem ? "CBL_Result_Warning"  : "CBL_Warning";
                                            break;
                case -1:                    v = aIsItem ? "CBL_Result_Error"    : "CBL_Error";
                                            break;
                default :                   v = aIsItem ? "CBL_Result_NoCheck"  : "";
                                            break;
            }

            return v;
        }
    }

}
