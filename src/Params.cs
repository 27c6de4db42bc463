/*
 * Reads the approval run's settings from the parameter table once, at construction. Each setting
 * is a row found by its CODE; integer settings come from IVALUE and text settings from SVALUE. A
 * missing code gives an empty Select result, and indexing it throws, so construction fails unless
 * all thirteen codes are present.
 */
using System;
using System.Linq;
using System.Data;

using Oracle.DataAccess.Client;

namespace CBLWinService
{
    public class Params
    {
        public int mWinServiceDelay;
        public int mWSTimeOut;
        public string mWSAddress;
        public string mAppId;
        /// <summary>
        /// Kept as text and converted to int each time a request is built, so a non-numeric value
        /// fails only at request time.
        /// </summary>
        public string mReasonId;
        public string mContractId;
        public string mRequestTypeId;
        public string mCBLUserName;
        public string mCBLPassword;
        public string mEmailFromAddress;
        public string mLogFilePath;
        public string mSmtpServer;
        /// <summary>
        /// True only for exactly "Y"; values such as "y" or "Yes" leave logging off.
        /// </summary>
        public bool mLogging;
        


        public Params(OracleConnection aConn)
        {
            DataTable dt = ParameterDb.GetParameters(aConn);

            // If a code occurs more than once, only the first row Select returns is used.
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

            dr = dt.Select("CODE = 'FI_REQTYPEID'")[0];
            mRequestTypeId = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_CBLUSERNAME'")[0];
            mCBLUserName = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_CBLPASSWORD'")[0];
            mCBLPassword = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_EMAILFROM'")[0];
            mEmailFromAddress = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_LOGFILEPATH'")[0];
            mLogFilePath = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_SMTPSERVER'")[0];
            mSmtpServer = Convert.ToString(dr["SVALUE"]);

            dr = dt.Select("CODE = 'FI_LOGGING'")[0];
            // Only the exact text "Y" turns logging on; a DBNull SVALUE converts to an empty
            // string and reads as off.
            mLogging = Convert.ToString(dr["SVALUE"]) == "Y";
        }

    }
}
