using System.Threading.Tasks;

namespace DraroVia.Comm
{
    /// <summary>
    /// Base of the library's communicators. IsConnected is a marked property, so every change
    /// raises PropertyChanged.
    /// </summary>
    public abstract class CommunicatorBase : NotifyPropertyChangedObject, ICommunicator
    {
        [BralarexProperty]
        public bool IsConnected
        {
            get { return this.GetPropertyValue<bool>(); }
            protected set { this.SetPropertyValue(value); }
        }

        public abstract void Connect();

        public abstract Task ConnectAsync();

        public abstract void Disconnect();

        public abstract Task DisconnectAsync();

        public abstract void ClearBuffer();

        /// <summary>
        /// Runs ClearBuffer on a thread-pool thread unless a communicator has its own.
        /// </summary>
        public virtual Task ClearBufferAsync()
        {
            return Task.Run(() => this.ClearBuffer());
        }
    }
}
