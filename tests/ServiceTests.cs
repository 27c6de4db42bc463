/*
 * Starts the built service under mono-service as a real process and checks its start and stop log
 * lines, and that it exits with a nonzero code when its database can't be reached.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CBLWinService.Tests
{
  public class ServiceTests
  {
    [Fact]
    public void StartsBothThreadsAndStopsOnSigterm()
    {
      string lExe = typeof(CBLWinService).Assembly.Location;
      string lLog = ConfigurationManager.OpenExeConfiguration(lExe).AppSettings.Settings["LogFilePath"].Value;
      long lFrom = TestLog.Length(lLog);
      // A fresh lock file keeps mono-service from refusing to start because of a lock left by
      // another run.
      string lLock = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");

      Process lService = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lLock + " " + lExe) { UseShellExecute = false });
      // The ServiceMainS line is awaited because it is the last of the start lines checked below.
      string lStarted = TestLog.WaitFor(lLog, lFrom, "--- Thread for ServiceMainS started ---");
      // mono-service stops the service on SIGTERM, which writes the stop line awaited below.
      Process.Start("kill", "-TERM " + lService.Id).WaitForExit();
      Assert.True(lService.WaitForExit(30000));
      string lText = TestLog.WaitFor(lLog, lFrom, "--- Stop of Sevice ---");

      Assert.Contains("*** Start of Service ***", lStarted);
      Assert.Contains("--- Thread for ServiceMain started ---", lStarted);
      Assert.Contains("--- Thread for ServiceMainS started ---", lStarted);
      Assert.DoesNotContain("ERROR", lText);
      Assert.Contains("--- Stop of Sevice ---", lText);
    }

    [Fact]
    public void StartFailsWhenTheDatabaseCannotBeReached()
    {
      // The built service, with nothing listening at its database's port.
      string lDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
      // The copy lets this test change its config without touching the shared build's config.
      foreach (string lFile in Directory.GetFiles(Path.GetDirectoryName(typeof(CBLWinService).Assembly.Location)))
        File.Copy(lFile, Path.Combine(lDir, Path.GetFileName(lFile)));
      string lExe = Path.Combine(lDir, "CBLWinService.exe");
      Configuration lConfig = ConfigurationManager.OpenExeConfiguration(lExe);
      // If the connection string holds no "Port=5432", it is left unchanged and the service still
      // reaches the database.
      lConfig.AppSettings.Settings["ConnString"].Value = TestDb.ConnString.Replace("Port=5432", "Port=1");
      lConfig.Save();

      Process lService = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lDir + "/lock " + lExe) { UseShellExecute = false });
      // The process is killed when it is still running after 30 s, so the directory can be deleted
      // and the test doesn't hang.
      bool lExited = lService.WaitForExit(30000);
      if (!lExited)
        lService.Kill();
      Directory.Delete(lDir, true);

      Assert.True(lExited);
      Assert.NotEqual(0, lService.ExitCode);
    }
  }
}
