/*
 * Runs a hidden window on its own background thread so the process receives power-broadcast
 * messages, and forwards suspend and resume notifications to two delegates supplied by the caller.
 * Instance is created lazily. StartMessagePump stores the delegates and starts the pump thread,
 * which builds the window and runs a message loop on the shared ApplicationContext until
 * StopMessagePump calls ExitThread on it. The window is created on the pump thread because its
 * messages are delivered only to the thread that created it.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin
{
  public class MessagePumpManager
  {
    private OnSystemSuspendDelegate _systemSuspendDelegate;
    private OnSystemResumeDelegate _systemResumeDelegate;
    private MessageHandlerWnd _messageHandlerWindow;
    /// <summary>
    /// Blocks repeat starts. It is never cleared, so after StopMessagePump this instance does not
    /// start a new pump.
    /// </summary>
    private bool _messagePumpIsStarted = false;
    private readonly ApplicationContext _messagePumpContext = new ApplicationContext();

    public MessagePumpManager()
    {
    }

    ~MessagePumpManager()
    {
      StopMessagePump();
    }

    private static readonly object lockHelper = new object();
    /// <summary>
    /// The outer null check skips the lock once the instance exists. The inner check stops two
    /// threads that both saw null from creating two instances.
    /// </summary>
    private static volatile MessagePumpManager instance = null;

    public static MessagePumpManager Instance
    {
      get
      {
        if (instance == null)
        {
          lock (lockHelper)
          {
            if (instance == null)
            {
              instance = new MessagePumpManager();
            }
          }
        }
        return instance;
      }
    }

    public void StartMessagePump(OnSystemSuspendDelegate suspendEventHandler, OnSystemResumeDelegate resumeEventHandler)
    {
      if (!_messagePumpIsStarted)
      {
        // Stored before the thread starts because RunMessagePump subscribes them from the new
        // thread.
        this._systemSuspendDelegate = suspendEventHandler;
        this._systemResumeDelegate = resumeEventHandler;

        // Background, so this thread does not keep the process alive at exit.
        Thread thread = new Thread(RunMessagePump) { Name = "ManualMessagePump", IsBackground = true };
        thread.Start();
        _messagePumpIsStarted = true;
      }
    }

    public void StopMessagePump()
    {
      try
      {
        _messagePumpContext.ExitThread(); // ends the pump thread's loop, whichever thread calls
      }
      catch (Exception)
      {
      }
    }

    private void RunMessagePump()
    {
      this._messageHandlerWindow = new MessageHandlerWnd();
      this._messageHandlerWindow.OnSystemSuspend += this._systemSuspendDelegate;
      this._messageHandlerWindow.OnSystemResume += this._systemResumeDelegate;

      try
      {
        // Blocks until ExitThread is called on the context. An exception from the loop or from a
        // handler ends the thread silently.
        Application.Run(_messagePumpContext);
      }
      catch (Exception)
      {
      }
    }

    internal class MessageHandlerWnd : NativeWindow
    {
      private const int WM_POWERBROADCAST = 0x0218;
      private const int PBT_APMSUSPEND = 0x0004; // System is suspending operation.
      private const int PBT_APMRESUMESUSPEND = 0x0007; // Operation resuming from a low-power state due to user action, such as user input.

      public MessageHandlerWnd()
      {
        // An empty CreateParams gives a window that is never shown. It exists only to have a
        // handle that receives broadcasts.
        CreateHandle(new CreateParams { Caption = string.Empty });
      }

      ~MessageHandlerWnd()
      {
        try
        {
          DestroyHandle();
        }
        catch (Exception)
        {
        }
      }

      public event OnSystemSuspendDelegate OnSystemSuspend;
      public event OnSystemResumeDelegate OnSystemResume;

      protected override void WndProc(ref Message msg)
      {
        if (msg.Msg == WM_POWERBROADCAST)
        {
          // Every other power event code falls through without a callback.
          switch ((int)msg.WParam)
          {
            case PBT_APMSUSPEND:
              OnSystemSuspend();
              break;
            case PBT_APMRESUMESUSPEND:
              OnSystemResume();
              break;
          }
        }

        // Every message, including handled ones, still gets default processing.
        base.WndProc(ref msg);
      }
    }
  }
}
