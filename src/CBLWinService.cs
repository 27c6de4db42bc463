using System;
using System.Threading;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Configuration;
using System.Reflection;
using System.ComponentModel;
using System.Data.Common;

namespace CBLWinService
{
  /// <summary>
  /// Базовый класс для реализации текущего сервиса
  /// </summary>
  public class CBLWinService: System.ServiceProcess.ServiceBase
  {
    #region Members

    /// <summary>
    /// Глобальный обьект рабочего Thread
    /// </summary>
    protected Thread mThread;

    /// <summary>
    /// Глобальный ManualResetEvent - используеться для остановки службы
    /// </summary>
    protected ManualResetEvent mShutDownEvent;

    /// <summary>
    /// Глобальный обьект задержки между проверками
    /// </summary>
    protected TimeSpan mDelay;

    protected Thread mThreadS;  // thread for Subject validation

    protected ManualResetEvent mShutDownEventS;

    protected string connString = string.Empty;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container mComponents = null;
    private bool mLogging = true;
    private string mLogFilePath;
    private Logger mLog;
    #endregion Members

    #region Init, Dispose, Main

    public CBLWinService()
    {
      InitializeComponent();
    }

    // The main entry point for the process
    static void Main()
    {
      System.ServiceProcess.ServiceBase[] ServicesToRun;
      ServicesToRun = new System.ServiceProcess.ServiceBase[] { new CBLWinService() };
      System.ServiceProcess.ServiceBase.Run(ServicesToRun);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.mComponents = new System.ComponentModel.Container();
      this.ServiceName = "CBLWinService";
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool aDisposing)
    {
      if (aDisposing)
      {
        if (mComponents != null)
        {
          mComponents.Dispose();
        }
      }
      base.Dispose(aDisposing);
    }

    #endregion Init, Dispose, Main

    #region Overriden

    /// <summary>
    /// Settings are read on every start. Any exception here is logged and rethrown, so the start
    /// fails rather than reporting a running service with no worker threads.
    /// </summary>
    protected override void OnStart(string[] aArgs)
    {
      connString = ConfigurationManager.AppSettings["ConnString"];
      mLogFilePath = ConfigurationManager.AppSettings["LogFilePath"];
      // The logger is created before the try block so that configuration and connection errors
      // below can still be written to the log file.
      mLog = new Logger(mLogFilePath);
      mLog.Write("*** Start of Service ***");
      try
      {
        // A missing key returns null and an empty value returns an empty string; both are
        // rejected.
        if ((connString == string.Empty) || (connString == null))
          throw new Exception("Connection string must be specified in configuration file.");
        Db lDb = new Db(connString);
        // This connection is used only to read the initial delay, and is closed once it is read.
        Params lParams = new Params(lDb.GetConnection());
        lDb.Dispose();

        // mWinServiceDelay is in seconds. For example, 30 gives a 30 second wait before the first
        // pass of each thread.
        mDelay = new TimeSpan(0,0,0,lParams.mWinServiceDelay,0);

        // The event starts unsignalled, so WaitOne in ServiceMain blocks for the full delay until
        // OnStop sets it.
        mShutDownEvent = new ManualResetEvent(false);

        ThreadStart lThreadStart = new ThreadStart(this.ServiceMain);
        mThread = new Thread(lThreadStart);
        mThread.Start();
        mLog.Write("--- Thread for ServiceMain started ---");

        // validation of subject
        mShutDownEventS = new ManualResetEvent(false);
        ThreadStart lThreadStartS = new ThreadStart(this.ServiceMainS);
        mThreadS = new Thread(lThreadStartS);
        mThreadS.Start();
        mLog.Write("--- Thread for ServiceMainS started ---");
        base.OnStart(aArgs);
      }
      catch (Exception e)
      {
        mLog.Write("ERROR " + e.Message);
        mLog.Write(e.ToString());
        throw;
      }
    }

    protected override void OnStop()
    {
      // Both events are signalled before either join, so the two threads can wind down in parallel
      // rather than one after the other.
      if (mShutDownEvent != null)
        mShutDownEvent.Set();
      if (mShutDownEventS != null)
        mShutDownEventS.Set();
      // Each join waits at most 10 seconds, so OnStop can block for up to about 20 seconds. A
      // thread still busy after that is not aborted.
      if (mThread != null)
        mThread.Join(10000);
      if (mThreadS != null)
        mThreadS.Join(10000);
      if (mLogging)
      {
        mLog.Write("--- Stop of Sevice ---");
      }
      base.OnStop();
    }

    #endregion Overriden

    #region Service proc

    /// <summary>
    /// Фоновая процедура одобрения записей
    /// </summary>
    protected void ServiceMain()
    {
      bool lIsShutDown = false;
      mLog.Write("--- SeviceMain started ---");
      while (true)
      {
        Db lDb = null;
        try
        {
          // The wait comes before the work, so the first pass runs only after one full delay. A
          // true result means OnStop signalled the event, and the loop ends.
          lIsShutDown = mShutDownEvent.WaitOne(mDelay, true);
          if (lIsShutDown)
            return;
          lDb = new Db(connString);
          Params lParams = new Params(lDb.GetConnection());
          // Both threads read and overwrite the same mDelay, so the most recent reload by either
          // thread sets the next wait for both.
          mDelay = new TimeSpan(0,0,0,lParams.mWinServiceDelay,0);
          CBLApprovalExecutor lExecutor = new CBLApprovalExecutor(lDb.GetConnection(), lParams);
          lExecutor.Execute();
        }
        catch(Exception e)
        {
          // Only the message is logged, not the stack trace. The loop then continues with the next
          // wait, so a failing pass is retried after the delay.
          if (mLogging)
            mLog.Write("ServiceMain - " + e.Message);
        }
        finally
        {
          // This always runs, including on the shutdown return, so each pass closes the connection
          // it opened.
          if (lDb != null)
            lDb.Dispose();
        }
      }
    } // ServiceMain

    /// <summary>
    /// Mirrors ServiceMain for subject validation. It uses SubjectParams and its own shutdown
    /// event, but shares connString and mDelay with ServiceMain.
    /// </summary>
    protected void ServiceMainS()
    {
      bool lIsShutDown = false;
      mLog.Write("--- SeviceMainS started ---");
      while (true)
      {
        Db lDb = null;
        try
        {
          // Returns true once OnStop sets mShutDownEventS. Otherwise it times out after mDelay and
          // a validation pass runs.
          lIsShutDown = mShutDownEventS.WaitOne(mDelay, true);
          if (lIsShutDown)
            return;
          lDb = new Db(connString);
          SubjectParams lParams = new SubjectParams(lDb.GetConnection());
          mDelay = new TimeSpan(0, 0, 0, lParams.mWinServiceDelay, 0);
          CBLSubjectValidateExecutor lExecutor = new CBLSubjectValidateExecutor(lDb.GetConnection(), lParams);
          lExecutor.Execute();
        }
        catch (Exception e)
        {
          if (mLogging)
            mLog.Write("ServiceMainS - " + e.Message);
        }
        finally
        {
          if (lDb != null)
            lDb.Dispose();
        }
      }
    } // ServiceMainS

    #endregion Service proc
  } // class CBLWinService

  /// <summary>
  /// Summary description for CBLWinServiceInstaller.
  /// </summary>
  [RunInstaller(true)]
  public class CBLWinServiceInstaller : Installer
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    /// <summary>
    /// The installer runs under the local system account and starts the service automatically. The
    /// service name and display name both come from ServiceInstanceName.
    /// </summary>
    private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
    private System.ServiceProcess.ServiceInstaller serviceInstaller;

    /// <summary>
    /// The constructor of the program.
    /// </summary>
    public CBLWinServiceInstaller()
    {
      InitializeComponent();
    }//end constructor

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }//end if
      base.Dispose(disposing);
    }//end method Dispose

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.serviceProcessInstaller =
        new System.ServiceProcess.ServiceProcessInstaller();
      this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

      //===================================================================
      // ServiceProcessInstaller
      // The service runs under the local system account.
      //===================================================================
      this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
      this.serviceProcessInstaller.Password = null;
      this.serviceProcessInstaller.Username = null;

      // serviceInstaller
      // Names and start type of the service are set here.
      this.serviceInstaller.DisplayName =
        this.GetConfigurationValue("ServiceInstanceName");
      this.serviceInstaller.ServiceName =
        this.GetConfigurationValue("ServiceInstanceName");
      this.serviceInstaller.StartType = ServiceStartMode.Automatic;

      //
      // Add installers to Installers collection.
      //
      this.Installers.AddRange(
        new System.Configuration.Install.Installer[]
        {this.serviceProcessInstaller,this.serviceInstaller});
    }//end method InitializeComponent

    /// <summary>
    /// Reads the configuration file that belongs to this assembly's own path, because at install
    /// time the running process is the installer tool, not the service.
    /// </summary>
    private string GetConfigurationValue(string key)
    {
      // Get a value set in the App.config file.
      Assembly assembly = Assembly.GetAssembly(
        typeof(CBLWinServiceInstaller));
      System.Configuration.Configuration config =
        ConfigurationManager.OpenExeConfiguration(assembly.Location);

      if (config.AppSettings.Settings[key] != null)
      {
        return config.AppSettings.Settings[key].Value;
      }//end if
      else
      {
        // A missing key aborts installation with this exception instead of installing a service
        // with no name.
        throw new IndexOutOfRangeException(
                    "Settings collection does not contain the requested key: " + key);
      }//end else
    }//end method GetConfigurationValue

    #endregion Component Designer generated code
  }
}
