/*
 * Base for devices that share bindable state (started, simulate, presence, communicator, info) and
 * an optional background loop. Subclasses override the synchronous Start, Setup, Term and Test
 * methods, and the matching Async methods run those on the thread pool unless they are overridden
 * too. _StartBackgroundTask starts a dedicated thread that pumps a WPF Dispatcher, with a timer
 * calling _BackgroundTaskFunctionAsync every TimerInterval. _TermBackgroundTask shuts that
 * dispatcher down and clears the four background fields, so the loop can be started again. In
 * simulate mode IsConnected follows DeviceStarted instead of the communicator.
 */
using DraroVia.Comm;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;


namespace DraroVia.Device
{

    public abstract class DeviceBase : GARRATIAObject
    {
        /// <summary>
        /// The four background fields are set together by _StartBackgroundTask, with the thread and
        /// dispatcher taken from inside the task once it runs. _TermBackgroundTask sets all four
        /// back to null.
        /// </summary>
        protected Task _BackgroundTask;
        protected Thread _BackgroundThread;
        protected Dispatcher _BackgroundDispatcher;
        protected CancellationTokenSource _CancelToken;

        /// <summary>
        /// Read once when the background timer is created, so a change after _StartBackgroundTask
        /// has no effect until the loop is restarted.
        /// </summary>
        public TimeSpan TimerInterval { get; set; } = TimeSpan.FromMilliseconds(100);


        public DeviceBase(string name) : base("DEVICE", name)
        {
            // Defaults are real hardware, present, and an empty DeviceInfo, so Info is not null
            // before a subclass fills it.
            IsSimulate = false;
            IsPresent = true;
            this.SetPropertyValue<DeviceInfo>(new DeviceInfo(), nameof(Info));
        }

        /// <summary>
        /// Runs on the finalizer thread and stops the background loop if it is still running; with
        /// no loop started it does nothing.
        /// </summary>
        ~DeviceBase()
        {
            _TermBackgroundTask();
        }

        

        #region RegularProperty
        /// <summary>
        /// Computed, not stored. In simulate mode it mirrors DeviceStarted; otherwise it is false
        /// without a communicator, else the communicator's own state.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (this.IsSimulate)
                    return this.DeviceStarted;

                if (this.Communicator == null)
                    return false;

                return this.Communicator.IsConnected;
            }
        }
        #endregion RegularProperty

        #region BindableProperty
        [BralarexProperty]
        public bool DeviceStarted
        {
            get => this.GetPropertyValue<bool>(nameof(this.DeviceStarted));
            set
            {
                this.SetPropertyValue(value, nameof(DeviceStarted));
                // IsConnected has no stored value and reads DeviceStarted in simulate mode, so
                // bindings are told to re-read it here.
                this.NotifyPropertyChanged(nameof(IsConnected));
            }
        }

        [BralarexProperty]
        public ICommunicator Communicator
        {
            get => this.GetPropertyValue<ICommunicator>(nameof(Communicator));
            protected set => this.SetPropertyValue<ICommunicator>(value, nameof(this.Communicator));
        }

        [BralarexProperty]
        public bool IsSimulate
        {
            get => this.GetPropertyValue<bool>(nameof(IsSimulate));
            set => this.SetPropertyValue(value, nameof(IsSimulate));
        }

        /// <summary>
        /// Equipment가 실제 존재하는지 : 생성시점에 Dummy를 생성하기 때문에 존재하지 않을 수 있어서 이 프로퍼티 추가함.
        /// </summary>
        [BralarexProperty]
        public bool IsPresent
        {
            get => this.GetPropertyValue<bool>(nameof(IsPresent));
            set => this.SetPropertyValue(value, nameof(IsPresent));
        }

        [BralarexProperty]
        public DeviceInfo Info
        {
            get => this.GetPropertyValue<DeviceInfo>(nameof(Info));
            protected set => this.SetPropertyValue<DeviceInfo>(value, nameof(Info));
        }
        #endregion BindableProperty

        #region Method
        /// <summary>
        /// The base versions of Start, Setup and Test report failure (false), and TermDevice does
        /// nothing; subclasses override them.
        /// </summary>
        public virtual bool StartDevice()
        {
            return false;
        }


        public virtual async Task<bool> StartDeviceAsync()
        {
            // Wraps the synchronous StartDevice in Task.Run, so a subclass that overrides only
            // StartDevice gets a working async version that runs off the caller's thread.
            return await Task.Run<bool>(() =>
            {
                return StartDevice();
            });
        }


        public virtual bool SetupDevice()
        {
            return false;
        }

        public virtual async Task<bool> SetupDeviceAsync()
        {
            return await Task.Run<bool>(() =>
            {
                return SetupDevice();
            });
        }



        public virtual void TermDevice()
        {

        }

        public virtual async Task TermDeviceAsync()
        {
            await Task.Run(() =>
            {
                TermDevice();
            });
        }

        public virtual bool TestDeviceConnection()
        {
            return false;
        }

        public virtual async Task<bool> TestDeviceConnectionAsync()
        {
            return await Task.Run<bool>(() =>
            {
                return TestDeviceConnection();
            });
        }


        /// <summary>
        /// Stores any communicator, including null, without checks; SwitchBase narrows this to
        /// TcpClient.
        /// </summary>
        public virtual void SetCommunicator(ICommunicator comm)
        {
            SetPropertyValue(comm, nameof(Communicator));
        }
        #endregion Method

        /// <summary>
        /// Calling this while a loop runs replaces _CancelToken and the other fields, leaving the
        /// earlier thread without a reference, so _TermBackgroundTask must come first.
        /// </summary>
        protected void _StartBackgroundTask()
        {
            _CancelToken = new CancellationTokenSource();
            // LongRunning on the default scheduler gives the loop its own thread, which
            // Dispatcher.Run then blocks. If the token is cancelled before the delegate starts,
            // the task ends as Canceled without running it.
            _BackgroundTask = Task.Factory.StartNew((object state) =>
            {
                _BackgroundThread = Thread.CurrentThread;
                _BackgroundDispatcher = Dispatcher.CurrentDispatcher;

                if(string.IsNullOrWhiteSpace(_BackgroundThread.Name))
                {
                    // Only an unnamed thread is renamed, to "Thread." followed by this object's
                    // Locator.
                    _BackgroundThread.Name = "Thread." + this.Locator;
                }

                DispatcherTimer timer = new DispatcherTimer
                {
                    Interval = TimerInterval
                };

                timer.Tick += Timer_Tick;
                timer.Start();

                // Blocks this thread, pumping the timer, until _TermBackgroundTask calls
                // InvokeShutdown; the task then completes.
                Dispatcher.Run();
            }, this, _CancelToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        }

       

        protected void _TermBackgroundTask()
        {
            // Runs once per started loop: afterwards _CancelToken is null, so later calls,
            // including the finalizer's, return at once.
            if (_CancelToken != null && !_CancelToken.IsCancellationRequested)
            {
                // Cancelling only matters if the task has not begun; a running loop is ended by
                // the dispatcher shutdown.
                _CancelToken.Cancel();
                // The dispatcher is still null when the thread has not yet reached it.
                _BackgroundDispatcher?.InvokeShutdown();
                DateTime start = DateTime.Now;
                bool isEnded = _BackgroundTask.IsCanceled || _BackgroundTask.IsCompleted || _BackgroundTask.IsFaulted;
                // Polls every 100 ms. After more than 3 s, about 30 polls, it aborts the thread
                // and stops waiting.
                while (!isEnded)
                {
                    var elapsed = DateTime.Now - start;
                    if (elapsed.TotalSeconds <= 3.0)
                    {
                        isEnded = _BackgroundTask.IsCanceled || _BackgroundTask.IsCompleted || _BackgroundTask.IsFaulted;
                        Thread.Sleep(100);
                        continue;
                    }
                    else
                    {
                        //관리를 못하는 상황 : 강제 스레드 종료
                        try
                        {
                            _BackgroundThread.Abort();
                        }
                        catch (Exception) { }
                        break;
                    }
                }

                // Clearing the fields lets _StartBackgroundTask be called again for a fresh loop.
                _CancelToken = null;
                _BackgroundTask = null;
                _BackgroundThread = null;
                _BackgroundDispatcher = null;
            }
        }

        /// <summary>
        /// The timer is stopped before the await and restarted after it, so a slow
        /// _BackgroundTaskFunctionAsync never overlaps itself. The next tick comes one interval
        /// after the previous run ends.
        /// </summary>
        private async void Timer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer dt = sender as DispatcherTimer;
            dt?.Stop();

            await _BackgroundTaskFunctionAsync(this);

            dt?.Start();
        }

        /// <summary>
        /// Subclasses override this for the periodic work; the base does nothing. state receives
        /// this device.
        /// </summary>
        protected virtual Task _BackgroundTaskFunctionAsync(object state)
        {
            return Task.CompletedTask;
        }

    }
}
