/*
 * Wraps one Oracle connection in a disposable holder and offers static helpers that call stored
 * procedures in RM_FactImport_pkg and RM_User_pkg. Db opens its connection lazily and hands the
 * same object out until Close or Dispose. The static helpers take a connection the caller already
 * opened and never close it, so the caller owns its lifetime. Each helper builds a command (and an
 * adapter when a ref cursor is read) and disposes them in finally, so an exception from Oracle
 * still releases them. Cursor results come back as DataTables, scalar results as int, bool or
 * string.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Web;

using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;

namespace CBLWinService
{
  /// <summary>
  /// Summary description for Db.
  /// </summary>
  public class Db : IDisposable
  {
    #region Private

    /// <summary>
    /// Kept exactly as given; an empty or malformed string is not caught here and only fails when
    /// GetConnection calls Open.
    /// </summary>
    private string mConnString = String.Empty;
    private OracleConnection mConnection = null;

    #endregion Private

    #region Public
    /// <summary>
    /// Reports Closed while no connection exists, so callers can check it before the first
    /// GetConnection or after Close without a null test.
    /// </summary>
    public ConnectionState State
    {
      get
      {
        if (mConnection == null)
          return ConnectionState.Closed;
        return mConnection.State;
      }
    }

    /// <summary>
    /// Only stores the string: no database traffic happens until GetConnection.
    /// </summary>
    public Db(string connString)
    {
      mConnString = connString;
    }

    /// <summary>
    /// Opens the connection on the first call that succeeds. Later calls return the same open
    /// connection, so callers share one session until Close.
    /// </summary>
    public OracleConnection GetConnection()
    {
      if (mConnection == null)
      {
        OracleConnection lConnection = new OracleConnection(mConnString);
        lConnection.Open();
        mConnection = lConnection;
      }

      return mConnection;
    }

    public void Close()
    {
      // A second Close, or Close before any GetConnection, returns here, so calling it repeatedly
      // is harmless.
      if (mConnection == null)
        return;
      // Only an open connection is closed, but Dispose runs whatever the state. Clearing the field
      // afterwards means a later GetConnection on the same Db opens a fresh connection instead of
      // returning a disposed one.
      if (mConnection.State == ConnectionState.Open)
        mConnection.Close();
      mConnection.Dispose();
      mConnection = null;
    }

    /// <summary>
    /// Only delegates to Close, so a Db can still be reused after Dispose.
    /// </summary>
    public void Dispose()
    {
      Close();
    }

    #endregion Public
  } // Db

  /// <summary>
  /// Интерфейс для работы с FactImport в БД
  /// </summary>
  public class FactImportDb
  {
    public static DataTable GetWaitingItems(OracleConnection aConn)
    {
      OracleCommand lCommand = null;
      OracleDataAdapter lAdapter = null;
      try
      {
        lCommand = new OracleCommand("RM_FactImport_pkg.GetNextItemForApproval", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        // The function's integer result is bound but never read; only the rows of the aItems
        // cursor reach the caller.
        lCommand.Parameters.Add("aRetVal", OracleDbType.Int32, ParameterDirection.ReturnValue);
        lCommand.Parameters.Add("aItems", OracleDbType.RefCursor, ParameterDirection.Output);

        lAdapter = new OracleDataAdapter(lCommand);
        DataTable lItems = new DataTable();
        // Fill opens the ref cursor and loads every row; an empty cursor gives a DataTable with
        // zero rows, not null.
        lAdapter.Fill(lItems);
        return lItems;
      }
      finally
      {
        // Disposing the command and adapter leaves aConn open for the caller's next call.
        if (lCommand != null)
          lCommand.Dispose();
        if (lAdapter != null)
          lAdapter.Dispose();
      }
    }

    /// <summary>
    /// Boolean arguments travel as "Y"/"N" strings. The function result bound as aIdUserCreatedBy
    /// is returned as an int, with 0 standing for a NULL result.
    /// </summary>
    public static int SaveApprovedItem(OracleConnection aConn, int aIdFactImportItem, bool aApprovedSuccess, string aSubscriberIdent, string aSubscriberName, string aSubscriberAddress, bool aApproved, string aCblRequestXml, string aCblResponseXml, string aMessage, DateTime aMessageDate)
    {
      OracleCommand lCommand = null;
      OracleDecimal lResult;
      try
      {
        lCommand = new OracleCommand("RM_FactImport_pkg.SaveApprovedItem", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        lCommand.Parameters.Add("aIdUserCreatedBy", OracleDbType.Int32, null, ParameterDirection.ReturnValue);
        lCommand.Parameters.Add("aIdFactImportItem", OracleDbType.Int32, aIdFactImportItem, ParameterDirection.Input);
        lCommand.Parameters.Add("aApprovedSuccess", OracleDbType.Varchar2, (aApprovedSuccess ? "Y" : "N"), ParameterDirection.Input);
        lCommand.Parameters.Add("aSubscriberIdent", OracleDbType.Varchar2, aSubscriberIdent, ParameterDirection.Input);
        lCommand.Parameters.Add("aSubscriberName", OracleDbType.Varchar2, aSubscriberName, ParameterDirection.Input);
        lCommand.Parameters.Add("aSubscriberAddress", OracleDbType.Varchar2, aSubscriberAddress, ParameterDirection.Input);
        lCommand.Parameters.Add("aApproved", OracleDbType.Varchar2, (aApproved ? "Y" : "N"), ParameterDirection.Input);
        lCommand.Parameters.Add("aCblRequestXml", OracleDbType.Clob, aCblRequestXml, ParameterDirection.Input);
        lCommand.Parameters.Add("aCblResponseXml", OracleDbType.Clob, aCblResponseXml, ParameterDirection.Input);
        lCommand.Parameters.Add("aMessage", OracleDbType.Varchar2, aMessage, ParameterDirection.Input);
        lCommand.Parameters.Add("aMessageDate", OracleDbType.Date, aMessageDate, ParameterDirection.Input);
        // aNow is the client machine's clock, not the database server's time.
        lCommand.Parameters.Add("aNow", OracleDbType.Date, DateTime.Now, ParameterDirection.Input);
        lCommand.ExecuteNonQuery();
        // The return value is read as OracleDecimal so a NULL can be detected before conversion.
        // For example, NULL gives 0 and 42 gives Convert.ToInt32("42") = 42. A value outside the
        // int range makes Convert throw OverflowException.
        lResult = (OracleDecimal)lCommand.Parameters["aIdUserCreatedBy"].Value;
        if (lResult.IsNull)
          return 0;
        return Convert.ToInt32(lCommand.Parameters["aIdUserCreatedBy"].Value.ToString());
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
      }
    }

    public static DataTable GetFailedItems(OracleConnection aConn, int aIdFactImport)
    {
      OracleCommand lCommand = null;
      OracleDataAdapter lAdapter = null;
      try
      {
        lCommand = new OracleCommand("RM_FactImport_pkg.GetFailedItems", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        // The procedure receives the import id and the client's current time; which rows count as
        // failed is decided by the procedure.
        lCommand.Parameters.Add("aIdFactImport", OracleDbType.Int32, aIdFactImport, ParameterDirection.Input);
        lCommand.Parameters.Add("aNow", OracleDbType.Date, DateTime.Now, ParameterDirection.Input);
        lCommand.Parameters.Add("aFailedItems", OracleDbType.RefCursor, ParameterDirection.Output);

        lAdapter = new OracleDataAdapter(lCommand);
        DataTable lItems = new DataTable();
        lAdapter.Fill(lItems);
        return lItems;
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
        if (lAdapter != null)
          lAdapter.Dispose();
      }
    }


    /// <summary>
    /// Only the first row's EMAIL column is used, converted with ToString. An empty cursor throws
    /// RowNotInTableException, so a missing user is never returned as an empty address.
    /// </summary>
    public static string GetUserEmail(OracleConnection aConn, int aIdUser)
    {
      OracleCommand lCommand = null;
      OracleDataAdapter lAdapter = null;
      DataTable lTable = null;
      try
      {
        lCommand = new OracleCommand("RM_User_pkg.GetUser", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        lCommand.Parameters.Add("aIdUser", OracleDbType.Int32, aIdUser, ParameterDirection.Input);
        lCommand.Parameters.Add("aCursor", OracleDbType.RefCursor, ParameterDirection.Output);

        lAdapter = new OracleDataAdapter(lCommand);
        lTable = new DataTable();
        lAdapter.Fill(lTable);
        // With several rows, any after the first are ignored.
        if (lTable.Rows.Count > 0)
        {
          DataRow lRow = lTable.Rows[0];
          return lRow["EMAIL"].ToString();
        }
        else
        {
          throw new RowNotInTableException();
        }
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
        if (lAdapter != null)
          lAdapter.Dispose();
      }
    }

    /// <summary>
    /// The one-character return value is upper-cased before comparison, so "y" and "Y" both give
    /// true and anything else gives false.
    /// </summary>
    public static bool ExistAnyWaitingFactImportItems(OracleConnection conn, int IdDocument)
    {
      OracleCommand lCommand = null;
      try
      {
        lCommand = new OracleCommand("RM_FactImport_pkg.ExistAnyWaitingFactImportItems", conn);
        lCommand.CommandType = CommandType.StoredProcedure;
        lCommand.Parameters.Add("aRetValue", OracleDbType.Varchar2, 1, null, ParameterDirection.ReturnValue);
        lCommand.Parameters.Add("aIdDocument", OracleDbType.Int32, IdDocument, ParameterDirection.Input);
        lCommand.Parameters.Add("aNow", OracleDbType.Date, DateTime.Now, ParameterDirection.Input);
        lCommand.ExecuteNonQuery();
        return lCommand.Parameters["aRetValue"].Value.ToString().ToUpper() == "Y";
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
      }
    }

    /******************************** Subjects ****************************/
    public static DataTable GetWaitingSubjects(OracleConnection aConn)
    {
      OracleCommand lCommand = null;
      OracleDataAdapter lAdapter = null;
      try
      {
        // Same call shape as GetWaitingItems, only with the subject procedure; its integer result
        // is likewise ignored.
        lCommand = new OracleCommand("RM_FactImport_pkg.GetNextItemForSubject", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        lCommand.Parameters.Add("aRetVal", OracleDbType.Int32, ParameterDirection.ReturnValue);
        lCommand.Parameters.Add("aItems", OracleDbType.RefCursor, ParameterDirection.Output);

        lAdapter = new OracleDataAdapter(lCommand);
        DataTable lItems = new DataTable();
        lAdapter.Fill(lItems);
        return lItems;
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
        if (lAdapter != null)
          lAdapter.Dispose();
      }
    }

    /// <summary>
    /// Sends one SubjectItem plus the acting user. mResultCode must yield values for the keys IBL,
    /// CRPDPH, CRIBIS and ISIR when indexed. mResponseDate goes through Convert.ToDateTime, so a
    /// value that cannot convert throws before the procedure runs.
    /// </summary>
    public static bool SaveSubject(OracleConnection aConn, SubjectItem aItem, string aUser)
    {
      OracleCommand lCommand = null;
      try
      {
        lCommand = new OracleCommand("RM_FactImport_pkg.SaveSubjectInfo", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        // As in SaveApprovedItem, the return value goes first: parameters are bound by position.
        lCommand.Parameters.Add("aRetValue", OracleDbType.Int32, ParameterDirection.ReturnValue);
        lCommand.Parameters.Add("aIdSubjectValidate", OracleDbType.Int64, aItem.mIdSubjectValidate, ParameterDirection.Input);
        lCommand.Parameters.Add("aIdAuditSubject", OracleDbType.Int64, aItem.mIdAuditSubject, ParameterDirection.Input);
        lCommand.Parameters.Add("aIdSnapshot", OracleDbType.Int64, aItem.mIdSnapshot, ParameterDirection.Input);
        lCommand.Parameters.Add("aIdAudit", OracleDbType.Int64, aItem.mIdAudit, ParameterDirection.Input);
        lCommand.Parameters.Add("aRequestID", OracleDbType.Int64, aItem.mRequestID, ParameterDirection.Input);
        lCommand.Parameters.Add("aResponseDate", OracleDbType.Date, Convert.ToDateTime(aItem.mResponseDate), ParameterDirection.Input);
        lCommand.Parameters.Add("aRequestXml", OracleDbType.Clob, aItem.mRequestXml, ParameterDirection.Input);
        lCommand.Parameters.Add("aRetCode", OracleDbType.Varchar2, aItem.mRetCode, ParameterDirection.Input);
        lCommand.Parameters.Add("aResponseXml", OracleDbType.Clob, aItem.mResponseXml, ParameterDirection.Input);
        lCommand.Parameters.Add("aResultCode_IBL", OracleDbType.Varchar2, aItem.mResultCode["IBL"], ParameterDirection.Input);
        lCommand.Parameters.Add("aResultCode_CRPDPH", OracleDbType.Varchar2, aItem.mResultCode["CRPDPH"], ParameterDirection.Input);
        lCommand.Parameters.Add("aResultCode_CRIBIS", OracleDbType.Varchar2, aItem.mResultCode["CRIBIS"], ParameterDirection.Input);
        lCommand.Parameters.Add("aResultCode_ISIR", OracleDbType.Varchar2, aItem.mResultCode["ISIR"], ParameterDirection.Input);
        lCommand.Parameters.Add("aErrLog", OracleDbType.Clob, aItem.mErrLog, ParameterDirection.Input);
        lCommand.Parameters.Add("aUser", OracleDbType.Varchar2, aUser, ParameterDirection.Input);
        lCommand.ExecuteNonQuery();
        // Only a function result of exactly 1 counts as success: 0, 2 or any other number gives
        // false.
        return Convert.ToInt32(lCommand.Parameters["aRetValue"].Value.ToString()) == 1;
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
      }
    }

    /// <summary>
    /// Same shape as SaveSubject, but with aIdAuditOld added and none of the four per-source result
    /// codes. Parameter order matters here too, since binding is by position.
    /// </summary>
    public static bool SaveSubjectWithError(OracleConnection aConn, SubjectItem aItem, string aUser)
    {
      OracleCommand lCommand = null;
      try
      {
        lCommand = new OracleCommand("RM_FactImport_pkg.SaveSubjectWithError", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        lCommand.Parameters.Add("aRetValue", OracleDbType.Int32, ParameterDirection.ReturnValue);
        lCommand.Parameters.Add("aIdSubjectValidate", OracleDbType.Int64, aItem.mIdSubjectValidate, ParameterDirection.Input);
        lCommand.Parameters.Add("aIdAuditSubject", OracleDbType.Int64, aItem.mIdAuditSubject, ParameterDirection.Input);
        lCommand.Parameters.Add("aIdSnapshot", OracleDbType.Int64, aItem.mIdSnapshot, ParameterDirection.Input);
        lCommand.Parameters.Add("aIdAudit", OracleDbType.Int64, aItem.mIdAudit, ParameterDirection.Input);
        lCommand.Parameters.Add("aIdAuditOld", OracleDbType.Int64, aItem.mIdAuditOld, ParameterDirection.Input);
        lCommand.Parameters.Add("aRequestID", OracleDbType.Int64, aItem.mRequestID, ParameterDirection.Input);
        lCommand.Parameters.Add("aResponseDate", OracleDbType.Date, Convert.ToDateTime(aItem.mResponseDate), ParameterDirection.Input);
        lCommand.Parameters.Add("aRequestXml", OracleDbType.Clob, aItem.mRequestXml, ParameterDirection.Input);
        lCommand.Parameters.Add("aRetCode", OracleDbType.Varchar2, aItem.mRetCode, ParameterDirection.Input);
        lCommand.Parameters.Add("aResponseXml", OracleDbType.Clob, aItem.mResponseXml, ParameterDirection.Input);
        lCommand.Parameters.Add("aErrLog", OracleDbType.Clob, aItem.mErrLog, ParameterDirection.Input);
        lCommand.Parameters.Add("aUser", OracleDbType.Varchar2, aUser, ParameterDirection.Input);
        lCommand.ExecuteNonQuery();
        // As in SaveSubject, true only when the function returns 1.
        return Convert.ToInt32(lCommand.Parameters["aRetValue"].Value.ToString()) == 1;
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
      }
    }
  } // FactImportDb

  /// <summary>
  /// Интерейс для работы с параметрами FactImport в БД
  /// </summary>
  public class ParameterDb
  {
    /// <summary>
    /// Takes no input; the ref cursor is the only parameter, and every row it yields is returned
    /// unfiltered.
    /// </summary>
    public static DataTable GetParameters(OracleConnection aConn)
    {
      OracleCommand lCommand = null;
      OracleDataAdapter lAdapter = null;
      try
      {
        lCommand = new OracleCommand("RM_FactImport_pkg.GetFIParameters", aConn);
        lCommand.CommandType = CommandType.StoredProcedure;
        lCommand.Parameters.Add("aParameters", OracleDbType.RefCursor, ParameterDirection.Output);

        lAdapter = new OracleDataAdapter(lCommand);
        DataTable lItems = new DataTable();
        lAdapter.Fill(lItems);
        return lItems;
      }
      finally
      {
        if (lCommand != null)
          lCommand.Dispose();
        if (lAdapter != null)
          lAdapter.Dispose();
      }
    }
  } // ParameterDb

  /// <summary>
  /// Ties a failure to one fact item, so code that catches it knows which item failed. The
  /// constructor taking only an id leaves the base message at its default.
  /// </summary>
  public class IndividualCblException : Exception
  {
    /// <summary>
    /// Set by each of the three constructors; a public field rather than a property.
    /// </summary>
    public int mIdFactItem;

    public IndividualCblException(int aIdFactItem)
    {
      mIdFactItem = aIdFactItem;
    }

    public IndividualCblException(String aMessage, int aIdFactItem)
      : base(aMessage)
    {
      mIdFactItem = aIdFactItem;
    }

    public IndividualCblException(String aMessage, Exception aInnerException, int aIdFactItem)
      : base(aMessage, aInnerException)
    {
      mIdFactItem = aIdFactItem;
    }
  }
}
