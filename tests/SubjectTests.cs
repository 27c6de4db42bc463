/*
 * Seeds subjects into subjectvalidate, runs one CBLSubjectValidateExecutor pass, and checks the
 * result codes saved for a subject the registry holds and the error record saved for one it
 * doesn't.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CBLWinService.Tests
{
  public class SubjectTests
  {
    private static readonly Random mRandom = new Random();

    private static long NewSubject(string aCountry, string aIdentNumber)
    {
      long lId = mRandom.Next(1, int.MaxValue);
      TestDb.Query("INSERT INTO subjectvalidate (idsubjectvalidate, country, identnumber, idauditsubject, idsnapshot, idaudit) VALUES (@p0, @p1, @p2, @p0, @p0, @p0)",
        lId, aCountry, aIdentNumber);
      return lId;
    }

    [Fact]
    public void PassSavesResultCodesOrAnErrorRecord()
    {
      long lHeld = NewSubject("CZ", "25596641");
      string lUnknownIdent = mRandom.Next(10000000, 99999999).ToString();
      long lUnknown = NewSubject("SK", lUnknownIdent);

      // One pass, as ServiceMainS runs it.
      SubjectParams lParams;
      long lFrom;
      using (Db lDb = new Db(TestDb.ConnString))
      {
        lParams = new SubjectParams(lDb.GetConnection());
        lFrom = TestLog.Length(lParams.mLogFilePath);
        new CBLSubjectValidateExecutor(lDb.GetConnection(), lParams).Execute();
      }

      // concat_ws skips NULLs, so the single trailing '|' means errlog is NULL; an empty errlog
      // would give two. A NULL requestid makes the query return nothing and fail the assertion.
      Assert.Equal("CBL_Warning|CBL_Result_OK|CBL_Result_Warning|CBL_Result_OK|CBL_Result_Error|",
        TestDb.Query("SELECT concat_ws('|', retcode, resultcode_ibl, resultcode_crpdph, resultcode_cribis, resultcode_isir, errlog) || '|' FROM subjectvalidate WHERE idsubjectvalidate = @p0 AND requestid > 0", lHeld));
      Assert.Equal("ISOR_Error|Subject SK " + lUnknownIdent + " is not in the registry",
        TestDb.Query("SELECT retcode || '|' || errlog FROM subjectvalidate WHERE idsubjectvalidate = @p0 AND resultcode_ibl IS NULL", lUnknown));
      string[] lLog = TestLog.WaitFor(lParams.mLogFilePath, lFrom, "SaveSubjectWithError").Split('\n');
      // The unknown subject is tried mSubjCycleCnt times before it is saved with an error, while
      // the known subject takes one try.
      Assert.Equal(lParams.mSubjCycleCnt, lLog.Count(l => l.Contains("Validate IDSUBJECTVALIDATE = " + lUnknown + " cnt =")));
      Assert.Equal(1, lLog.Count(l => l.Contains("Validate IDSUBJECTVALIDATE = " + lHeld + " cnt =")));
    }
  }
}
