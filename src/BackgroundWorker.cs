/*
 * Runs a WPF Dispatcher message loop on a dedicated long-running task, so other code can post work
 * to one background thread through Dispatcher. StartBackgroundTask stops any earlier loop, starts
 * a new one and blocks until the loop's Dispatcher exists. TermBackgroundTask shuts the loop down
 * and clears all four fields, so the worker can be started again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DraroVia
{
    /// <summary>
    /// 基于 Dispatcher 的后台工作线程
    /// </summary>
    public class BackgroundWorker
    {
        /// <summary>
        /// 工作线程名称
        /// </summary>
        public string ThreadName { get; set; }

        /// <summary>
        /// 工作线程的消息队列
        /// </summary>
        public Dispatcher Dispatcher => _BackgroundDispatcher;

        /// <summary>
        /// 后台工作线程
        /// </summary>
        public Task Task => _BackgroundTask;

        /// <summary>
        /// 启动工作线程
        /// </summary>
        public void StartBackgroundTask()
        {
            this.TermBackgroundTask();
            _CancelToken = new CancellationTokenSource();
            _BackgroundTask = Task.Factory.StartNew((state) =>
            {
                _BackgroundThread = Thread.CurrentThread;
                // CurrentDispatcher creates the dispatcher for this new thread, and Run then
                // blocks here, processing queued work until InvokeShutdown.
                _BackgroundDispatcher = Dispatcher.CurrentDispatcher;
                if (string.IsNullOrWhiteSpace(_BackgroundThread.Name) && !string.IsNullOrWhiteSpace(ThreadName))
                {
                    _BackgroundThread.Name = ThreadName;
                }
                Dispatcher.Run();
            }, this, _CancelToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // Polls every 10 ms, so callers can use Dispatcher as soon as this method returns.
            while (_BackgroundDispatcher == null)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// 停止工作线程
        /// </summary>
        public void TermBackgroundTask()
        {
            if (_CancelToken != null)
            {
                if (!_CancelToken.IsCancellationRequested)
                {
                    this._CancelToken.Cancel();
                    // The lambda never checks the token, so InvokeShutdown is what makes
                    // Dispatcher.Run return and lets the task finish.
                    this._BackgroundDispatcher.InvokeShutdown();
                    DateTime startTime = DateTime.Now;
                    bool isHaltted = _BackgroundTask.IsCanceled || _BackgroundTask.IsCompleted || _BackgroundTask.IsFaulted;
                    // Waits about 3 s in 100 ms steps, then aborts the thread and ignores any
                    // exception that Abort throws.
                    while (!isHaltted)
                    {
                        // 后台线程最长 3s 后强制停止
                        if ((DateTime.Now - startTime).TotalSeconds > 3)
                        {
                            try
                            {
                                this._BackgroundThread.Abort();
                            }
                            catch (Exception)
                            {
                            }
                            break;
                        }
                        Thread.Sleep(100); // 每隔 100ms 检查一次线程是否停止
                        isHaltted = _BackgroundTask.IsCanceled || _BackgroundTask.IsCompleted || _BackgroundTask.IsFaulted;
                    }
                    // Clearing the fields lets StartBackgroundTask run again; until then,
                    // Dispatcher and Task return null.
                    _CancelToken = null;
                    _BackgroundTask = null;
                    _BackgroundThread = null;
                    _BackgroundDispatcher = null;
                }
            }
        }

        protected Task _BackgroundTask;
        protected Thread _BackgroundThread;
        protected Dispatcher _BackgroundDispatcher;
        protected CancellationTokenSource _CancelToken;

    }
}
