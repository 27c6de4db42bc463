/*
 * Checks that the installer holds exactly one ServiceInstaller, which Single enforces, and that
 * its name is CBLWinService.
 */
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace CBLWinService.Tests
{
  public class InstallerTests
  {
    [Fact]
    public void ServiceNameComesFromConfig()
    {
      CBLWinServiceInstaller lInstaller = new CBLWinServiceInstaller();
      ServiceInstaller lService = lInstaller.Installers.OfType<ServiceInstaller>().Single();
      Assert.Equal("CBLWinService", lService.ServiceName);
    }
  }
}
