/*
 * Waits for a given process to exit on its own, and kills it if it is still running after a set
 * number of seconds, optionally showing a status form while it waits. Main parses the command-line
 * switches and builds the app. Run either starts the check on a background task while the form
 * runs its message loop on the main thread, or runs the check inline. Two ManualResetEvents hold
 * the check back until the form has loaded and been shown, and _stateLock guards _statusForm
 * against the worker and the closing code. The check ends by closing the form, which ends
 * Application.Run and lets Run wait for the task.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace EnsureProcessExit
{
    public class EnsureProcessExitApp
    {
        /// <summary>
        /// Used as the trace category here and by the status form's error traces.
        /// </summary>
        public const string DebugName = "EnsureProcessExit";

        private EnsureExitStatusForm _statusForm = null;
        private int _processId = -1;
        private string _processName = null;
        /// <summary>
        /// The constructor always overwrites this value; Main's own default is 20 seconds.
        /// </summary>
        private int _secondsToTermination = 30;
        /// <summary>
        /// Static so that Main and ShowUsage can set and read it before any instance exists.
        /// CloseStatusForm and Run's error path clear it, so later steps skip the form and the
        /// closing pause.
        /// </summary>
        private static bool _showForm = false;
        private object _stateLock = new object();
        /// <summary>
        /// Both events start unset. In the no-form path, Run sets them at once so
        /// PerformProcessExitCheck does not block.
        /// </summary>
        private ManualResetEvent _waitForStatusFormLoaded = new ManualResetEvent(false);
        private ManualResetEvent _waitForStatusFormShown = new ManualResetEvent(false);
        /// <summary>
        /// Starts 5 seconds in the past so the first UpdateStatus call already clears the 5-second
        /// trace throttle.
        /// </summary>
        private DateTime _lastUpdateTraceMsgTime = DateTime.Now.Subtract(new TimeSpan(0, 0, 5));

        public EnsureProcessExitApp(int processId, string processName, int secondsToTermination)
        {
            _processId = processId;
            _processName = processName;
            _secondsToTermination = secondsToTermination;
        }

        /// <summary>
        /// The thread must be single-threaded apartment for the Windows Forms message loop and the
        /// message box.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int processId = -1;
            string processName = null;
            int termSeconds = 20;
            int waitSeconds = 0;
            bool help = false;

            // A switch begins with '-' or '/' and is matched in lower case after the prefix is
            // removed. Its value is read from the next argument. Unknown switches, and value
            // tokens without a prefix, fall through and are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.StartsWith("-") || arg.StartsWith("/"))
                {
                    if (arg.Length >= 2)
                    {
                        arg = arg.Substring(1).ToLower();
                        switch (arg)
                        {
                            case "p":
                            case "pid":
                                processId = GetArgParameter(i, args, processId);
                                break;
                            case "n":
                            case "name":
                                // Unlike the numeric switches, -name takes the next argument as
                                // is, even when it starts with a dash.
                                if(args.Length > i+1) { processName = args[i+1]; }
                                break;
                            case "s":
                            case "sec":
                                termSeconds = GetArgParameter(i, args, termSeconds);
                                break;
                            case "h":
                            case "help":
                                help = true;
                                break;
                            case "d":
                            case "debug":
                                _showForm = true;
                                // The debug wait defaults to 20 seconds when no number follows.
                                // For example, "-debug -pid 42" waits 20 s and also shows the
                                // form.
                                waitSeconds = GetArgParameter(i, args, 20);
                                break;
                            case "show":
                                _showForm = true;
                                break;

                            default:
                                break;
                        }
                    }
                }
            }

            if (waitSeconds > 0)
            {
                // The pause comes before the help check and any process access, so a debugger can
                // attach first.
                Thread.Sleep(1000 * waitSeconds);
            }

            // A missing or negative -pid prints the usage and exits without touching any process.
            if (help || processId < 0)
            {
                ShowUsage();
                return;
            }

            try
            {
                var app = new EnsureProcessExitApp(processId, processName, termSeconds);
                app.Run();
            }
            catch(Exception e)
            {
                var msg = string.Format("{0} caught in app.Run(): {1}", e.GetType().Name, e.Message) + Environment.NewLine +
                    "StackTrace:" + Environment.NewLine + e.StackTrace;
                if(e.InnerException != null)
                {
                    msg += Environment.NewLine + string.Format("Inner {0}: {1}", e.InnerException.GetType().Name, e.InnerException.Message) + Environment.NewLine +
                        "Inner StackTrace:" + Environment.NewLine + e.InnerException.StackTrace;
                }
                Console.WriteLine(msg);
                Trace.WriteLine(msg, DebugName);
            }
            finally
            {
                var msg = string.Format("Exiting EnsureProcessExit({0}, {1}, {2})", processId, processName, termSeconds);
                Console.WriteLine(msg);
                Trace.WriteLine(msg, DebugName);
            }
        }

        /// <summary>
        /// Reads the argument after position i as an integer. It falls back to defaultValue when
        /// there is no next argument or when the next one is another switch. For example, args
        /// {"-sec","15"} with i=0 has length 2, which is not below 2, so "15" is parsed to 15.
        /// </summary>
        private static int GetArgParameter(int i, string[] args, int defaultValue)
        {
            if (args.Length < i + 2)
            {
                return defaultValue;
            }
            var arg = args[i + 1];
            if (arg.StartsWith("-") || arg.StartsWith("/"))
            {
                return defaultValue;
            }
            int result = defaultValue;
            int.TryParse(arg, out result);
            return result;
        }

        private static void ShowUsage()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Ensure a process terminates by waiting the specified number of seconds and then killing it if it still exists");
            sb.AppendLine("EnsureProcessExit -pid <process id> [-sec <seconds to term>] [-help] [-debug [<sec to wait]] [-show]");
            sb.AppendLine("    -pid <process id>       Process id of the process to monitor for termination");
            sb.AppendLine("    -name <process name>    Process name of the process to monitor for termination (name and pid must match)");
            sb.AppendLine("    -sec <seconds to term>  Number of seconds to wait for the process to terminate by itself before killing it");
            sb.AppendLine("    -help                   Show this message");
            sb.AppendLine("    -debug <sec to wait>    Debug mode: wait before proceeding so debugger can attach, also show the status form");
            sb.AppendLine("    -show                   Show the status form");
            Console.Write(sb.ToString());
            // With -show or -debug, the usage also appears in a message box; otherwise it goes
            // only to the console and the trace.
            if (_showForm)
            {
                System.Windows.Forms.MessageBox.Show(sb.ToString(), "Ensure Process Exit Usage", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                Trace.Write(sb.ToString(), DebugName);
            }
        }

        private void Run()
        {
            if (_showForm)
            {
                _waitForStatusFormLoaded.Reset();
                _waitForStatusFormShown.Reset();
                _statusForm = new EnsureExitStatusForm();
                _statusForm.Load += OnStatusForm_Load;
                _statusForm.Shown += OnStatusForm_Shown;
                // The task starts before the message loop. It blocks on _waitForStatusFormLoaded
                // until the form's Load event fires on this thread inside Application.Run.
                var procTask = new Task(() => PerformProcessExitCheck());
                procTask.Start();
                try
                {
                    Application.Run(_statusForm);
                }
                catch (Exception e)
                {
                    var msg = "Exception received while showing status form." + Environment.NewLine + string.Format("{0}: {1}", e.GetType().Name, e.Message);
                    if (e.InnerException != null)
                    {
                        msg += Environment.NewLine + string.Format("Inner {0}: {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                    }
                    Console.WriteLine(msg);
                    Trace.WriteLine(msg, DebugName);
                    // If the message loop fails, the form is dropped and both events are set, so
                    // the worker does not wait forever. _showForm is cleared so the worker skips
                    // the form and the 5-second pause.
                    CloseStatusForm();
                    _showForm = false;
                    _waitForStatusFormLoaded.Set();
                    _waitForStatusFormShown.Set();
                }
                try
                {
                    // make sure process results done before exiting
                    procTask.Wait();
                }
                catch(AggregateException e)
                {
                    // Exceptions thrown inside the task arrive wrapped in AggregateException.
                    // Flattening unwraps nested aggregates so each underlying exception is listed
                    // once.
                    e = e.Flatten();
                    var sb = new StringBuilder();
                    sb.AppendLine("AggregateException received from PerformProcessExitCheck()");
                    foreach(var inner in e.InnerExceptions)
                    {
                        sb.AppendFormat("    {0}: {1}", inner.GetType().Name, inner.Message);
                        sb.AppendLine();
                    }
                    Console.Write(sb.ToString());
                    Trace.Write(sb.ToString());
                }
                catch(Exception e)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Exception received from PerformProcessExitCheck()");
                    sb.AppendFormat("    {0}: {1}", e.GetType().Name, e.Message);
                    sb.AppendLine();
                    if(e.InnerException != null)
                    {
                        sb.AppendFormat("    Inner {0}: {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                        sb.AppendLine();
                    }
                    Console.Write(sb.ToString());
                    Trace.Write(sb.ToString());
                }
            }
            else
            {
                _waitForStatusFormLoaded.Set();
                _waitForStatusFormShown.Set();
                // Without a form, the check runs on the calling thread, and Run returns only after
                // the process has exited or been killed.
                PerformProcessExitCheck();
            }
        }

        private void OnStatusForm_Shown(object sender, EventArgs e)
        {
            Trace.WriteLine("StatusForm shown", DebugName);
            // Runs on the UI thread and releases the worker blocked on the shown event.
            _waitForStatusFormShown.Set();
        }

        private void OnStatusForm_Load(object sender, EventArgs e)
        {
            Trace.WriteLine("StatusForm loaded", DebugName);
            // Runs on the UI thread during Application.Run. It releases the worker, which can then
            // ask the form to show itself.
            _waitForStatusFormLoaded.Set();
        } 

        private void PerformProcessExitCheck()
        {
            // The order matters: wait for Load, then queue the show request, then wait for Shown.
            // Monitoring therefore starts only once the form is on screen.
            _waitForStatusFormLoaded.WaitOne();      // to make sure that the status form will be shown
            if (_showForm)
            {
                ShowStatusForm();                    // show the form and allow waiting for shown event
            }
            _waitForStatusFormShown.WaitOne();

            Process targetProc = null;
            try
            {
                // GetProcessById throws ArgumentException when no process with that ID is running,
                // and this is treated as a clean exit. Passing a null process to UpdateStatus
                // reports the stored ID and name with HasExited true.
                targetProc = Process.GetProcessById(_processId);
            }
            catch(ArgumentException e)
            {
                // probably means the process has already exited
                var msg = string.Format("{0} accessing process '{1} - {2}', it has already exited", e.GetType().Name, _processId, _processName);
                Console.WriteLine(msg);
                Trace.WriteLine(msg);
                SetStatus(StatusEnum.ExitedCleanly);
                UpdateStatus(0, null);
            }
            catch (Exception e)
            {
                var msg = string.Format("{0} trying to get process for ID={1}; {2}", e.GetType().Name, _processId, e.Message);
                Console.WriteLine(msg);
                Trace.WriteLine(msg);
                // For any other failure targetProc stays null, so monitoring is skipped and only
                // the error status is shown.
                SetStatus(StatusEnum.ErrorAccessingProcess);
            }

            if (targetProc != null)
            {
                // The name must equal ProcessName exactly and case-sensitively; ProcessName
                // carries no file extension. When -name was not given, _processName is null and
                // never matches, so the run ends as a mismatch and the process is neither watched
                // nor killed.
                if (_processName == targetProc.ProcessName)
                {
                    MonitorProcessForExit(targetProc);
                }
                else
                {
                    var msg = string.Format("Process mismatch, expected '{0}: {1}' got '{2}: {3}' canceling this request", _processId, _processName, targetProc.Id, targetProc.ProcessName);
                    Console.WriteLine(msg);
                    Trace.WriteLine(msg);
                    SetStatus(StatusEnum.ProcessMismatch);
                }
            }
            if (_showForm)
            {
                // Keeps the form on screen for 5 seconds so the final status can be read before it
                // is closed.
                Thread.Sleep(5000);
            }
            CloseStatusForm();
        }

        private void MonitorProcessForExit(Process targetProc)
        {
            // Polls every 200 ms instead of blocking, and refreshes the Process object so
            // UpdateStatus reads current CPU time. The loop ends when the process exits or when
            // the elapsed time passes the limit.
            SetStatus(StatusEnum.WaitingForExit);
            var durationStart = DateTime.Now;
            TimeSpan duration = new TimeSpan();
            while (targetProc.HasExited == false)
            {
                duration = DateTime.Now - durationStart;
                UpdateStatus(duration.TotalSeconds, targetProc);
                // The limit is passed only strictly. With a 20-second limit, a poll at about 20.0
                // s continues and the next one at about 20.2 s breaks, so the reported elapsed
                // time can exceed the limit; the form caps that value.
                if (duration.TotalSeconds > _secondsToTermination)
                {
                    break;
                }
                System.Threading.Thread.Sleep(200);
                targetProc.Refresh();
            }
            // HasExited is checked again because the loop may have stopped on time while the
            // process exited during the last sleep. If it had already exited before the first
            // poll, duration stays zero.
            if (targetProc.HasExited)
            {
                // We just wait for exit here instead of calling WaitForExit()
                // because that interfers with our ability to monitor the process by getting events etc.
                SetStatus(StatusEnum.ExitedCleanly);
                UpdateStatus(duration.TotalSeconds, targetProc);
                var msg = string.Format("{0} - {1} exited cleanly in {2} seconds", _processId, _processName, duration.TotalSeconds.ToString("0.0"));
                Console.WriteLine(msg);
                Trace.WriteLine(msg, DebugName);
            }
            else
            {
                // time has run out, kill the process
                SetStatus(StatusEnum.Terminating);
                var msg = string.Format("Process #{0} - {1} did not exit within {2} seconds, forcing termination now", _processId, _processName, _secondsToTermination);
                Console.WriteLine(msg);
                Trace.WriteLine(msg, DebugName);
                // The event source is the class name, "EnsureProcessExitApp". A log that can't be
                // written is reported, and the process is killed all the same.
                try
                {
                    EventLog.WriteEntry(this.GetType().Name, msg, EventLogEntryType.Warning);
                }
                catch (Exception e)
                {
                    var logMsg = string.Format("{0} writing to the event log: {1}", e.GetType().Name, e.Message);
                    Console.WriteLine(logMsg);
                    Trace.WriteLine(logMsg, DebugName);
                }
                // The kill comes only after the console, trace and event log messages are written.
                targetProc.Kill();
            }
        }

        private void ShowStatusForm()
        {
            // The lock keeps CloseStatusForm from clearing _statusForm between the null check and
            // the call.
            lock (_stateLock)
            {
                if (_statusForm == null) { return; }
                _statusForm.ShowForm();
            }
        }

        /// <summary>
        /// Closes the form at most once, because later calls find _statusForm null and return.
        /// Clearing _showForm also makes the later UpdateStatus and SetStatus calls skip the form.
        /// </summary>
        private void CloseStatusForm()
        {
            lock (_stateLock)
            {
                if (_statusForm == null) { return; }
                _statusForm.CloseForm();
                _statusForm = null;
                _showForm = false;
            }
        }

        /// <summary>
        /// The defaults describe an exited process and are used when proc is null. Reads from a
        /// live process can throw if it exits meanwhile; the empty catch keeps whatever values were
        /// read before the failure. Trace output is limited to one line per 5 seconds, except when
        /// the process has exited.
        /// </summary>
        private void UpdateStatus(double elapsedSeconds, Process proc)
        {
            var procId = _processId;
            var procName = _processName;
            bool hasExited = true;
            TimeSpan processorTime = TimeSpan.Zero;
            if (proc != null)
            {
                try
                {
                    procId = proc.Id;
                    procName = proc.ProcessName;
                    hasExited = proc.HasExited;
                    processorTime = proc.TotalProcessorTime;
                }
                catch { }
            }
            lock (_stateLock)
            {
                if (_statusForm != null)
                {
                    _statusForm.SetStatus(elapsedSeconds, _secondsToTermination, procId, procName, hasExited, processorTime);
                }
                var timeSinceLastTraceMsg = DateTime.Now - _lastUpdateTraceMsgTime;
                if (hasExited || (timeSinceLastTraceMsg.TotalSeconds > 5))
                {
                    var msg = string.Format("#{0}: {1} - HasExited={2}, CPU={3}, Elapsed Time: {4} of {5} seconds", procId, procName, hasExited, processorTime.ToString(), elapsedSeconds.ToString("0.00"), _secondsToTermination);
                    Trace.WriteLine(msg, DebugName);
                    _lastUpdateTraceMsgTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// The status is traced even when there is no form, so runs without a form still log each
        /// state change.
        /// </summary>
        private void SetStatus(StatusEnum state)
        {
            lock (_stateLock)
            {
                if (_statusForm != null)
                {
                    _statusForm.SetStatusEnum(state);
                }
                Trace.WriteLine("Setting status to " + state.ToString(), DebugName);
            }
        }
    }
}
