using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrineLix.Clasess;

namespace PrineLix.Forms
{
    /// <summary>
    /// Interaction logic for ConsoleWindow.xaml
    /// </summary>
    public partial class ConsoleWindow : Window
    {
        Thread workerThread = null;
        PrineLix.Clasess.ToolName mToolName;

        public ConsoleWindow(Window _owner)
        {
            this.Owner = _owner;
            InitializeComponent();
        }

        private void SetProgress(int _value)
        {
            // BeginInvoke queues the update on the UI thread, so worker threads can call this
            // without blocking on the dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() => myProgressBar.Value = _value));
        }
        private void AppendText(string _text, MessageLevel _level)
        {
            // Runs on the UI thread; messages keep the order in which they were queued.
            this.Dispatcher.BeginInvoke(new Action(() =>
              {
                  var item = new ListBoxItem();
                  item.Content = $"{DateTime.Now}: {_text}";
                  switch (_level)
                  {
                      case MessageLevel.Ok: item.Foreground = Brushes.Green; break;
                      case MessageLevel.Error: item.Foreground = Brushes.Red; break;
                      default:
                          item.Foreground = Brushes.Black;
                          break;
                  }
                  lvText.Items.Add(item);
                  // Moving the current item to the last entry lets ScrollIntoView keep the newest
                  // message in view.
                  lvText.Items.MoveCurrentToLast();
                  lvText.ScrollIntoView(lvText.Items.CurrentItem);
              }));
        }
        private void ClearText()
        {
            this.Dispatcher.BeginInvoke(new Action(() => lvText.Items.Clear()));
        }

        public ToolName ToolName { get => mToolName; }

        /// <summary>
        /// Only one worker thread field is kept; calling this again replaces the reference, and
        /// closing the window then aborts only the latest thread.
        /// </summary>
        public void StartProc(ToolName _toolName, object _value = null)
        {
            mToolName = _toolName;

            workerThread = new Thread(StartProc);
            // The worker is STA and a background thread, so it does not keep the process alive
            // after the windows close.
            workerThread.SetApartmentState(ApartmentState.STA);
            workerThread.IsBackground = true;
            workerThread.Start(_value);
        }
        /// <summary>
        /// Worker thread entry point. The value must match the tool: UserInfo for ClearSettings,
        /// TestServices or SaveRecovery for the others that take it.
        /// </summary>
        private void StartProc(object _value)
        {
            var tools = new PrineLix.Clasess.Tools();
            try
            {
                // The tools get this window's dispatcher so they can marshal work to the UI
                // thread.
                tools.CurrentDispatcher = this.Dispatcher;
                tools.MessageText += Tools_MessageText;
                tools.ProgressValue += Tools_ProgressValue;
                tools.ProcessCompleted += Tools_ProcessCompleted;
                tools.TestService += Tools_TestService;

                switch (ToolName)
                {
                    case ToolName.ReInstal:
                        tools.ReInstall();
                        break;
                    case ToolName.ClearSettings:
                        tools.ClearSettings(_value as UserInfo);
                        break;
                    case ToolName.RemoteAccess:
                        tools.RemoteAccess();
                        break;
                    case ToolName.ClearCache:
                        tools.ClearCache();
                        break;
                    case ToolName.ClearTemp:
                        tools.ClearTemp();
                        break;
                    case ToolName.TestServices:
                        // A direct cast throws when the value is null or of another type; the
                        // catch below reports this in the list.
                        tools.TestServices((TestServices)_value);
                        break;
                    case ToolName.CleanAssociations:
                        tools.CleanAssociations();
                        break;
                    case ToolName.SaveRecoverData:
                        tools.SaveRecoverData((SaveRecovery)_value);
                        break;
                    case ToolName.RequiredProgramm:
                        tools.RequiredProgramm();
                        break;
                }
            }
            catch (Exception ex)
            {
                Tools.Logger.AddToLog(LogLevel.Error, ex);
                AppendText(ex.Message, MessageLevel.Error);
            }
        }

        public event EventHandler<Tools.TestServiceEventArgs> TestService;
        private void Tools_TestService(object sender, Tools.TestServiceEventArgs e)
        {
            // Raised with this window as the sender, so subscribers never see the Tools instance.
            TestService?.Invoke(this, e);
        }

        private void Tools_ProcessCompleted(object sender, Tools.ProcessCompletedEventArgs e)
        {
            // The window closes only when the run reports completion; otherwise it stays open and
            // shows the messages.
            if (e.Completed)
                this.Dispatcher.BeginInvoke(new Action(() => this.Close()));
        }

        private void Tools_ProgressValue(object sender, Tools.ProgressValueEventArgs e)
        {
            SetProgress(e.ProgressPercentage);
        }

        private void Tools_MessageText(object sender, Tools.MessageTextEventArgs e)
        {
            AppendText(e.Message, e.Level);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window aborts a run that is still in progress.
            workerThread?.Abort();
        }
    }
}
