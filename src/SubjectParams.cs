/*
 * Reads the subject-validation run's settings from the same parameter table, once at construction,
 * looking each one up by CODE. It differs from the approval settings in its request type code, its
 * own logging code and the attempt count, and it reads no sender address code, so
 * mEmailFromAddress stays null. A missing code throws when the empty Select result is indexed, so
 * every listed code must be present.
 */
using System;
using System.Linq;
using System.Data;

using Oracle.DataAccess.Client;


namespace CBLWinService
{
    public class SubjectParams
    {
        public int mWinServiceDelay;
        public int mWSTimeOut;
        public string mWSAddress;
        public string mAppId;
        public string mReasonId;
        public string mContractId;
        public string mSubjRequestTypeId;
        public string mCBLUserName;
        public string mCBLPassword;
        public string mEmailFromAddress;
        public string mLogFilePath;
        public string mSmtpServer;
        /// <summary>
        /// Set from FI_SUBJLOGGING, not from the approval logging code.
        /// </summary>
        public bool mSubjLogging;
        /// <summary>
        /// Number of attempts per subject in the executor's loop; zero or less sends every subject
        /// straight to the error save.
        /// </summary>
        public int mSubjCycleCnt;


        public SubjectParams(OracleConnection aConn)
        {
            DataTable dt = ParameterDb.GetParameters(aConn);

            DataRow dr = dt.Select("CODE = 'FI_DELAY'")[0];
            mWinServiceDelay = Convert.ToInt32(dr["IVALUE"]);

            dr = dt.Select("CODE = 'FI_WSTIMEOUT'")[0];
            mWSTimeOut = Convert.ToInt32(dr["IVALUE"]);

            dr = dt.Select("CODE = 'FI_WSADDRESS'")[0];
            mWSAddress = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_APPID'")[0];
            mAppId = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_REASONID'")[0];
            mReasonId = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_CONTRACTID'")[0];
            mContractId = Convert.ToString(dr["SVALUE"]);

            // Subject requests use their own request type code, separate from the approval run's
            // FI_REQTYPEID.
            dr = dt.Select("CODE = 'FI_SUBJREQTYPEID'")[0];
            mSubjRequestTypeId = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_CBLUSERNAME'")[0];
            mCBLUserName = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_CBLPASSWORD'")[0];
            mCBLPassword = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_LOGFILEPATH'")[0];
            mLogFilePath = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_SMTPSERVER'")[0];
            mSmtpServer = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_SUBJLOGGING'")[0];
            // Only the exact text "Y" enables this flag.
            mSubjLogging = Convert.ToString(dr["SVALUE"]) == "Y";

            dr = dt.Select("CODE = 'FI_MAXSUBJ'")[0];
            // Read from IVALUE, like the delay and timeout; a DBNull there makes Convert.ToInt32
            // throw.
            mSubjCycleCnt = Convert.ToInt32(dr["IVALUE"]);
        }

    }
}
