/*
 * Checks that Params and SubjectParams read their values from fi_parameter, and that both fail
 * when a code is missing.
 */
using System;
using Xunit;

namespace CBLWinService.Tests
{
  public class ParamsTests
  {
    [Fact]
    public void ParametersLoadFromDatabase()
    {
      using (Db lDb = new Db(TestDb.ConnString))
      {
        Params lParams = new Params(lDb.GetConnection());
        SubjectParams lSubjParams = new SubjectParams(lDb.GetConnection());

        // Both sides are compared as objects, so the column's type must match the field's type,
        // not only its value.
        Assert.Equal(TestDb.Query("SELECT ivalue FROM fi_parameter WHERE code = @p0", "FI_DELAY"), lParams.mWinServiceDelay);
        Assert.Equal(TestDb.Query("SELECT svalue FROM fi_parameter WHERE code = @p0", "FI_WSADDRESS"), lParams.mWSAddress);
        Assert.True(lParams.mLogging);
        Assert.Equal(TestDb.Query("SELECT ivalue FROM fi_parameter WHERE code = @p0", "FI_MAXSUBJ"), lSubjParams.mSubjCycleCnt);
        Assert.Equal(TestDb.Query("SELECT svalue FROM fi_parameter WHERE code = @p0", "FI_SUBJREQTYPEID"), lSubjParams.mSubjRequestTypeId);
      }
    }

    [Fact]
    public void MissingCodeStopsLoading()
    {
      // RETURNING keeps the removed value for the restore; if no row existed, lDelay is null and a
      // NULL ivalue is inserted.
      object lDelay = TestDb.Query("DELETE FROM fi_parameter WHERE code = @p0 RETURNING ivalue", "FI_DELAY");
      try
      {
        using (Db lDb = new Db(TestDb.ConnString))
        {
          Assert.Throws<IndexOutOfRangeException>(() => new Params(lDb.GetConnection()));
          Assert.Throws<IndexOutOfRangeException>(() => new SubjectParams(lDb.GetConnection()));
        }
      }
      finally
      {
        // The restore runs even when an assertion fails, because every test shares this database.
        TestDb.Query("INSERT INTO fi_parameter (code, ivalue) VALUES (@p0, @p1)", "FI_DELAY", lDelay);
      }
    }
  }
}
