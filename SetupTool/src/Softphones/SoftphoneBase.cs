/*
 * Abstract base for softphone integrations. Enable starts a background worker that calls the
 * subclass's ConnectToSoftphone over and over while the instance is enabled, and Disable stops it.
 * Subclasses report link changes through RaiseConnectedEvent and RaiseDisconnectedEvent, which
 * keep Connected in step. They forward per-device call states through UpdateMultiCallDeviceState
 * and BeforTransferCallStates. Enable and Disable share a lock, so the Enabled flag and the worker
 * reference change together.
 */
using NLog;
using SetupTool.CallControl;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SetupTool.Softphones
{
    public abstract class SoftphoneBase
    {
        /// <summary>
        /// Serializes Enable and Disable so that Enabled and workerThread are always updated as a
        /// pair.
        /// </summary>
        private object SyncLock = new object();

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public abstract string Name { get; }

        public abstract USBInterfaceType USBInterfaceType { get; }

        public virtual string DisplayName
        {
            get
            {
                return Name;
            }
        }

        public virtual string ActiveDeviceSerialKey { get; set; }

        public bool Enabled { get; set; }

        public bool Connected { get; set; }

        public bool ShutDownMode { get; set; }

        public virtual bool DoNotConnect => false;

        private Thread workerThread;

        public event Action<SoftphoneBase> OnConnected;
        public event Action<SoftphoneBase> OnDisconnected;
        public event Action<SoftphoneBase, string, SoftphoneCallState> OnSoftphoneCallStateChanged;
        public event Action<SoftphoneBase, List<SoftphoneCallState>, string> OnBeforeTransferrCallStates;

        /// <summary>
        /// Order matters here. Enabled is cleared and the subclass hook runs before the join, so
        /// the worker's loop condition fails after its current pass.
        /// </summary>
        public virtual void Disable(bool shutDownMode = false)
        {
            try
            {
                lock (SyncLock)
                {
                    if (!Enabled || workerThread == null)
                    {
                        logger.Warn("Instance for softphone \"{0}\" is already disabled!", Name);
                        return;
                    }

                    this.Enabled = false;
                    this.ShutDownMode = shutDownMode;
                    BeforeStayingConnectedStopped();

                    // A join timeout is only logged; the reference is still cleared below.
                    if (!workerThread.Join(2000))
                    {
                        logger.Warn("Worker thread for \"{0}\" softphone was not stopped!", Name);
                    }

                    this.workerThread = null;

                    // Outside shutdown mode, a null call state is sent for the active device,
                    // which makes listeners reset that device's state before the key is cleared.
                    if (!shutDownMode)
                    {
                        UpdateMultiCallDeviceState(ActiveDeviceSerialKey, null);
                    }
                    this.ActiveDeviceSerialKey = string.Empty;

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public virtual void Enable()
        {
            try
            {
                lock (SyncLock)
                {
                    if (this.Enabled || this.workerThread != null)
                    {
                        logger.Warn("Another instance for softphone \"{0}\" is already running!", Name);
                        return;
                    }

                    this.Enabled = true;
                    // As a background thread it does not keep the process alive at exit.
                    this.workerThread = new Thread(StayConnected);
                    this.workerThread.IsBackground = true;
                    this.workerThread.Start();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private void StayConnected()
        {
            // Each pass is expected to sleep, so this loop polls rather than spins. A worker whose
            // Disable stopped waiting for it ends after its pass, even if Enable has run since.
            while (Enabled && workerThread == Thread.CurrentThread && !DoNotConnect)
            {
                ConnectToSoftphone();
            }
        }

        protected abstract void ConnectToSoftphone();

        protected void RaiseConnectedEvent()
        {
            // Connected is set before listeners run, so a handler that reads it sees the new
            // value.
            Connected = true;
            OnConnected?.Invoke(this);
            logger.Debug("Softphone connected ({0})", Name);
        }

        protected void RaiseDisconnectedEvent()
        {
            // Connected is cleared even in shutdown mode; only the OnDisconnected notification is
            // suppressed.
            Connected = false;
            if (!ShutDownMode)
            {
                OnDisconnected?.Invoke(this);
            }
            
            logger.Debug("Softphone disconnected ({0})", Name);
        }

        protected void UpdateMultiCallDeviceState(string serialKey, SoftphoneCallState callState)
        {
            // Null or empty keys are dropped, so a softphone with no active device emits no
            // call-state events.
            if (!string.IsNullOrEmpty(serialKey))
            {
                OnSoftphoneCallStateChanged?.Invoke(this, serialKey, callState);
            }
        }

        protected void BeforTransferCallStates(List<SoftphoneCallState> callStates , string transferToSerialKey)
        {
            OnBeforeTransferrCallStates?.Invoke(this, callStates, transferToSerialKey);
        }

        protected virtual void BeforeStayingConnectedStopped() { }

        public virtual void SyncActiveDevice(bool withDelay) { }

        public virtual void SendEventToSoftphone(SoftphoneEventType eventType, string uid) { }
    }
}
