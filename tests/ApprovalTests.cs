/*
 * Runs one approval pass against the shared database and checks what the pass writes back for each
 * import item and what it mails or logs. NewImport seeds the rows, Pass runs CBLApprovalExecutor
 * once on freshly loaded Params, and Outcome reads back one item's result as a single pipe-joined
 * string.
 */
using System;
using Xunit;

namespace CBLWinService.Tests
{
  public class ApprovalTests
  {
    // The SMTP stand-in's output, as the README and .ci/run start it.
    private const string SmtpLog = "/tmp/cbl-smtp.log";

    private static readonly Random mRandom = new Random();

    /// <summary>
    /// A user, an import of a document by that user, and one waiting item an ident; returns the
    /// import's id, whose items are id * 10 + 1, + 2, ...
    /// </summary>
    private static int NewImport(string aEmail, params string[] aIdents)
    {
      // The bound keeps item ids within int: 199,999,999 * 10 + 9 is 1,999,999,999. Item ids stay
      // apart from the next import's ids only while there are at most nine idents.
      int lId = mRandom.Next(1, 200000000);
      TestDb.Query("INSERT INTO rm_user (iduser, email) VALUES (@p0, @p1)", lId, (object)aEmail ?? DBNull.Value);
      TestDb.Query("INSERT INTO factimport (idfactimport, iddocument, idusercreatedby) VALUES (@p0, @p0, @p0)", lId);
      for (int i = 0; i < aIdents.Length; i++)
        TestDb.Query("INSERT INTO factimportitem (idfactimportitem, idfactimport, iddocumentitem, subscriberident, subscribername) VALUES (@p0, @p1, @p2, @p3, @p4)",
          lId * 10 + i + 1, lId, i + 1, aIdents[i], "Name of " + aIdents[i]);
      return lId;
    }

    private static object Outcome(int aIdItem)
    {
      // Name and address are coalesced because || with a NULL yields NULL; a NULL message still
      // turns the whole string NULL.
      return TestDb.Query("SELECT approvedsuccess || approved || '|' || coalesce(cbl_subscribername, '') || '|' || coalesce(cbl_subscriberaddress, '') || '|' || message FROM factimportitem WHERE idfactimportitem = @p0", aIdItem);
    }

    /// <summary>
    /// One pass, as ServiceMain runs it; aChange may alter the parameters first.
    /// </summary>
    private static Params Pass(Action<Params> aChange)
    {
      using (Db lDb = new Db(TestDb.ConnString))
      {
        Params lParams = new Params(lDb.GetConnection());
        // aChange runs before the executor is built, so a changed address or log path is the one
        // the pass uses.
        aChange(lParams);
        new CBLApprovalExecutor(lDb.GetConnection(), lParams).Execute();
        return lParams;
      }
    }

    [Fact]
    public void PassSavesEachOutcomeAndMailsTheRequester()
    {
      string lUnknown = mRandom.Next(10000000, 99999999) + "X";
      string lEmail = "requester" + lUnknown + "@localhost";
      int lId = NewImport(lEmail, "25596641", lUnknown, "");
      // Only mail written after this offset is read, so earlier mails in the shared log don't
      // count.
      long lFrom = TestLog.Length(SmtpLog);

      Pass(p => { });

      Assert.Equal("YY|Alfa Trade s.r.o.|Hlavni 5, 11000 Praha|OK", Outcome(lId * 10 + 1));
      Assert.Equal("YN|||OK", Outcome(lId * 10 + 2));
      Assert.Equal("YN|||Subscriber without ident number can not be approved!", Outcome(lId * 10 + 3));
      string lMail = TestLog.WaitFor(SmtpLog, lFrom, "To: <" + lEmail + ">");
      Assert.Contains("To: <" + lEmail + ">", lMail);
      // The mail lists only the items that were not approved; "\\t" matches a backslash followed
      // by t in the log text, not a tab.
      Assert.Contains(lUnknown + "\\tName of " + lUnknown, lMail);
      Assert.DoesNotContain("25596641\\t", lMail);
    }

    [Fact]
    public void FailedCallIsSavedWithItsErrorAndUserWithoutEmailIsLogged()
    {
      int lId = NewImport(null, "25596641");
      long lFrom = 0;

      // Nothing listens on port 1, so the call fails. The log offset is read inside aChange from
      // the path just loaded, before the pass writes anything.
      Params lParams = Pass(p => { p.mWSAddress = "http://127.0.0.1:1/CBLService"; lFrom = TestLog.Length(p.mLogFilePath); });

      Assert.Matches(@"^NN\|\|\|.*Connection refused", (string)Outcome(lId * 10 + 1));
      Assert.Contains("User e-mail Not Found. IdFactImport = " + lId, TestLog.WaitFor(lParams.mLogFilePath, lFrom, "IdFactImport = " + lId));
    }
  }
}
