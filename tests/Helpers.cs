using System.Configuration;
using System.IO;
using System.Threading;
using Npgsql;
using Xunit;

// The tests share one database, and some change its rows: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CBLWinService.Tests
{
  /// <summary>
  /// The service's own connection string (from CBLWinService.exe.config) and a way to set up rows.
  /// </summary>
  public static class TestDb
  {
    public static string ConnString
    {
      get
      {
        return ConfigurationManager.OpenExeConfiguration(typeof(Db).Assembly.Location)
          .AppSettings.Settings["ConnString"].Value;
      }
    }

    /// <summary>
    /// Runs aSql with the values as @p0, @p1, ... and returns the first column of the first row.
    /// </summary>
    public static object Query(string aSql, params object[] aValues)
    {
      using (NpgsqlConnection lConn = new NpgsqlConnection(ConnString))
      {
        lConn.Open();
        using (NpgsqlCommand lCommand = new NpgsqlCommand(aSql, lConn))
        {
          for (int i = 0; i < aValues.Length; i++)
            lCommand.Parameters.AddWithValue("p" + i, aValues[i]);
          return lCommand.ExecuteScalar();
        }
      }
    }
  }

  public static class TestLog
  {
    /// <summary>
    /// What aFile got after byte aFrom, once it holds aText (or after 30 s).
    /// </summary>
    public static string WaitFor(string aFile, long aFrom, string aText)
    {
      string lText = string.Empty;
      for (int i = 0; i < 300 && !lText.Contains(aText); i++)
      {
        Thread.Sleep(100);
        using (FileStream lStream = new FileStream(aFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
        {
          lStream.Seek(aFrom, SeekOrigin.Begin);
          lText = new StreamReader(lStream).ReadToEnd();
        }
      }
      return lText;
    }

    public static long Length(string aFile)
    {
      return File.Exists(aFile) ? new FileInfo(aFile).Length : 0;
    }
  }
}
