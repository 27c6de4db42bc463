// Stand-in for Oracle's client library (Oracle.DataAccess.Client), which is not to be had here.
// Each call is handed on to PostgreSQL through Npgsql: a stored-procedure command "PKG.Name" calls
// the function pkg.name with the Input parameters in the order that they were added; a call for a
// result binds it to the first parameter, as Oracle's library binds by position.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Npgsql;
using NpgsqlTypes;

using Oracle.DataAccess.Types;

namespace Oracle.DataAccess.Client
{
  public enum OracleDbType { Int32, Int64, Varchar2, Clob, Date, RefCursor }

  public class OracleConnection : IDisposable
  {
    internal readonly NpgsqlConnection mConnection;

    public OracleConnection(string aConnString)
    {
      mConnection = new NpgsqlConnection(aConnString);
    }

    public ConnectionState State { get { return mConnection.State; } }

    public void Open() { mConnection.Open(); }

    public void Close() { mConnection.Close(); }

    public void Dispose() { mConnection.Dispose(); }
  }

  public class OracleParameter
  {
    public string ParameterName;
    public OracleDbType OracleDbType;
    public ParameterDirection Direction;
    public object Value;
  }

  public class OracleParameterCollection : IEnumerable<OracleParameter>
  {
    private readonly List<OracleParameter> mList = new List<OracleParameter>();

    public OracleParameter Add(string aName, OracleDbType aType, ParameterDirection aDirection)
    {
      return Add(aName, aType, null, aDirection);
    }

    public OracleParameter Add(string aName, OracleDbType aType, object aValue, ParameterDirection aDirection)
    {
      OracleParameter lParam = new OracleParameter { ParameterName = aName, OracleDbType = aType, Value = aValue, Direction = aDirection };
      mList.Add(lParam);
      return lParam;
    }

    // PostgreSQL functions have no size on their result, so aSize is not handed on.
    public OracleParameter Add(string aName, OracleDbType aType, int aSize, object aValue, ParameterDirection aDirection)
    {
      return Add(aName, aType, aValue, aDirection);
    }

    public OracleParameter this[string aName]
    {
      get { return mList.Find(p => p.ParameterName == aName); }
    }

    public IEnumerator<OracleParameter> GetEnumerator() { return mList.GetEnumerator(); }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }

  public class OracleCommand : IDisposable
  {
    private readonly OracleConnection mConnection;
    private readonly string mProcedure;

    public OracleCommand(string aProcedure, OracleConnection aConnection)
    {
      mProcedure = aProcedure;
      mConnection = aConnection;
      Parameters = new OracleParameterCollection();
    }

    public CommandType CommandType { get; set; }

    public OracleParameterCollection Parameters { get; private set; }

    /// <summary>
    /// Calls the function. Parameters are bound by position, as Oracle's library binds them by
    /// default: the first takes the function's result (an OracleDecimal for a number), the rest are
    /// its arguments.
    /// </summary>
    public int ExecuteNonQuery()
    {
      object lResult;
      using (NpgsqlCommand lCommand = Build("SELECT ", 1))
        lResult = lCommand.ExecuteScalar();
      OracleParameter p = Parameters.First();
      if (p.OracleDbType == OracleDbType.Int32 || p.OracleDbType == OracleDbType.Int64)
        p.Value = lResult is DBNull ? OracleDecimal.Null : new OracleDecimal(Convert.ToDecimal(lResult));
      else
        p.Value = lResult;
      return -1;
    }

    /// <summary>
    /// aPrefix + "PKG.Name(@p0, @p1, ...)" with the Input parameters from position aFirst on:
    /// PostgreSQL folds the unquoted name to pkg.name.
    /// </summary>
    internal NpgsqlCommand Build(string aPrefix, int aFirst)
    {
      NpgsqlCommand lCommand = new NpgsqlCommand();
      lCommand.Connection = mConnection.mConnection;
      List<string> lNames = new List<string>();
      foreach (OracleParameter p in Parameters.Skip(aFirst))
      {
        if (p.Direction != ParameterDirection.Input)
          continue;
        string lName = "p" + lNames.Count;
        lNames.Add("@" + lName);
        lCommand.Parameters.Add(new NpgsqlParameter(lName, ToNpgsql(p.OracleDbType)) { Value = p.Value ?? DBNull.Value });
      }
      lCommand.CommandText = aPrefix + mProcedure + "(" + string.Join(", ", lNames) + ")";
      return lCommand;
    }

    private static NpgsqlDbType ToNpgsql(OracleDbType aType)
    {
      switch (aType)
      {
        case OracleDbType.Int32: return NpgsqlDbType.Integer;
        case OracleDbType.Int64: return NpgsqlDbType.Bigint;
        case OracleDbType.Varchar2: return NpgsqlDbType.Varchar;
        case OracleDbType.Clob: return NpgsqlDbType.Text;
        case OracleDbType.Date: return NpgsqlDbType.Timestamp;
        default: return NpgsqlDbType.Refcursor;
      }
    }

    public void Dispose() { }
  }

  public class OracleDataAdapter : IDisposable
  {
    private readonly OracleCommand mCommand;

    public OracleDataAdapter(OracleCommand aCommand)
    {
      mCommand = aCommand;
    }

    /// <summary>
    /// The RefCursor's rows are the rows of the function. Column names are upper-cased, as Oracle
    /// gives unquoted names, where PostgreSQL gives them lower-cased.
    /// </summary>
    public int Fill(DataTable aTable)
    {
      using (NpgsqlCommand lCommand = mCommand.Build("SELECT * FROM ", 0))
      using (NpgsqlDataReader lReader = lCommand.ExecuteReader())
      {
        for (int i = 0; i < lReader.FieldCount; i++)
          aTable.Columns.Add(lReader.GetName(i).ToUpperInvariant(), lReader.GetFieldType(i));
        object[] lValues = new object[lReader.FieldCount];
        while (lReader.Read())
        {
          lReader.GetValues(lValues);
          aTable.Rows.Add(lValues);
        }
      }
      return aTable.Rows.Count;
    }

    public void Dispose() { }
  }
}
