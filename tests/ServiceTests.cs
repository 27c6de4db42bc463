using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CBLWinService.Tests
{
  public class ServiceTests
  {
    /// <summary>
    /// What the log got after aFrom, once it holds aLine (or the wait runs out).
    /// </summary>
    private static string WaitForLog(string aLogFile, long aFrom, string aLine)
    {
      string lText = string.Empty;
      for (int i = 0; i < 300 && !lText.Contains(aLine); i++)
      {
        Thread.Sleep(100);
        using (FileStream lStream = new FileStream(aLogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
        {
          lStream.Seek(aFrom, SeekOrigin.Begin);
          lText = new StreamReader(lStream).ReadToEnd();
        }
      }
      return lText;
    }

    [Fact]
    public void StartsBothThreadsAndStopsOnSigterm()
    {
      string lExe = typeof(CBLWinService).Assembly.Location;
      string lLog = ConfigurationManager.OpenExeConfiguration(lExe).AppSettings.Settings["LogFilePath"].Value;
      long lFrom = File.Exists(lLog) ? new FileInfo(lLog).Length : 0;
      string lLock = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");

      Process lService = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lLock + " " + lExe) { UseShellExecute = false });
      string lStarted = WaitForLog(lLog, lFrom, "--- Thread for ServiceMainS started ---");
      Process.Start("kill", "-TERM " + lService.Id).WaitForExit();
      Assert.True(lService.WaitForExit(30000));
      string lText = WaitForLog(lLog, lFrom, "--- Stop of Sevice ---");

      Assert.Contains("*** Start of Service ***", lStarted);
      Assert.Contains("--- Thread for ServiceMain started ---", lStarted);
      Assert.Contains("--- Thread for ServiceMainS started ---", lStarted);
      Assert.DoesNotContain("ERROR", lText);
      Assert.Contains("--- Stop of Sevice ---", lText);
    }
  }
}
