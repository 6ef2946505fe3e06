/*
 * Wraps a native bus handle in a managed object that offers interface and device discovery,
 * sampling control, firmware update and log settings, and reports bus activity through .NET
 * events. Notifications come in through the internal Raise methods. When an EventDispatcher is set
 * and the caller is on another thread, each of these re-posts itself to that dispatcher, so
 * subscribers run on the dispatcher's thread. Device scans and firmware updates share one
 * BackgroundWorker slot and one AutoResetEvent, so only one of them runs at a time. Lookups by
 * address, name, serial number or URL search the cached m_availableDevices and
 * m_availableInterfaces lists. Most methods pass m_wyBusHandle to Module1 and then call
 * GC.KeepAlive, so the instance stays reachable until the native call returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Threading;

namespace Calsaria.WyBus
{
    public partial class WyBus : IDisposable
    {
        #region Types
        /// <summary>
        /// Public handler signatures. Seven of the ten take the raising WyBus as their first
        /// argument, so one handler can serve several bus instances and tell them apart.
        /// </summary>
        public delegate void AngleReceived(WyBus wyBus, WyBusMeasuringDevice device, WyBusValue value);
        public delegate void DeviceFound(WyBus wyBus, WyBusDevice device);
        /// <summary>
        /// MarshalAs U1 makes newDevice cross to unmanaged code as a one-byte boolean rather than
        /// the default four-byte form, if this delegate is ever marshalled.
        /// </summary>
        public delegate void DeviceFoundAlways(WyBus wyBus, WyBusDevice device,
            [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool newDevice);
        public delegate void DeviceRemoved(WyBus wyBus, WyBusDevice device);
        public delegate void DeviceStatus(WyBus wyBus, WyBusDevice device, EWyBusDeviceStatus status);
        public delegate void FirmwareUpdateComplete(int result);
        public delegate void KeyPressed(WyBus wyBus, WyBusKeyType keyType, string keyValue);
        public delegate void ProgressUpdate(int progress);
        public delegate void ScanComplete(List<WyBusDevice> availableDevices);
        public delegate void TemperatureReceived(WyBus wyBus, WyBusMeasuringDevice device, WyBusValue value);

        /// <summary>
        /// Private signatures without the sender argument. A Raise method builds one of these
        /// around itself and passes it to Dispatcher.BeginInvoke, so the same method runs again
        /// with the same arguments on the dispatcher thread.
        /// </summary>
        private delegate void _DeviceFound(WyBusDevice device);
        private delegate void _DeviceFoundAlways(WyBusDevice device, bool newDevice);
        private delegate void _DeviceRemoved(WyBusDevice device);
        private delegate void _DeviceStatus(string deviceName, EWyBusDeviceStatus status);
        private delegate void _KeyPressed(WyBusKeyType keyType, string keyValue);
        private delegate void _NewValueReceived(string deviceName, wyBusLib.EReadOption valueType, uint seqNr, double value, ValueType timeStamp, WyBusValueStatus status);
        #endregion

        #region Events

        /// <summary>
        /// Backing field for OnAngleReceived. The event's add and remove accessors replace it with
        /// a combined or reduced delegate instead of changing it in place.
        /// </summary>
        private AngleReceived angleReceived;

        public event AngleReceived OnAngleReceived
        {
            // Synchronized on an instance accessor locks on this instance. Every add and remove
            // below therefore runs one at a time across all eight events, and no subscription is
            // lost to a concurrent Combine.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                angleReceived = (AngleReceived)Delegate.Combine(angleReceived, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                angleReceived = (AngleReceived)Delegate.Remove(angleReceived, value);
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// The protected raise methods call subscribers directly on the current thread. Unlike the
        /// internal Raise methods further down, they do not marshal to EventDispatcher.
        /// </summary>
        protected void raise_OnAngleReceived(WyBus wyBus, WyBusMeasuringDevice device, WyBusValue value)
        {
            // The handler is copied to a local before the null check, so a concurrent remove of
            // the last subscriber cannot turn it null between the check and the Invoke.
            AngleReceived angleReceived = this.angleReceived;
            if (angleReceived != null)
            {
                angleReceived.Invoke(wyBus, device, value);
            }
        }

        private DeviceFound deviceFound;

        public event DeviceFound OnDeviceFound
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                deviceFound = (DeviceFound)Delegate.Combine(deviceFound, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                deviceFound = (DeviceFound)Delegate.Remove(deviceFound, value);
                GC.KeepAlive(this);
            }
        }
        protected void raise_OnDeviceFound(WyBus wyBus, WyBusDevice device)
        {
            DeviceFound deviceFound = this.deviceFound;
            if (deviceFound != null)
            {
                deviceFound.Invoke(wyBus, device);
            }
        }

        private DeviceFoundAlways deviceFoundAlways;

        public event DeviceFoundAlways OnDeviceFoundAlways
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                deviceFoundAlways = (DeviceFoundAlways)Delegate.Combine(deviceFoundAlways, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                deviceFoundAlways = (DeviceFoundAlways)Delegate.Remove(deviceFoundAlways, value);
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// newDevice is passed through unchanged, so subscribers can tell a first sighting from a
        /// repeated report of the same device.
        /// </summary>
        protected void raise_OnDeviceFoundAlways(WyBus wyBus, WyBusDevice device, bool newDevice)
        {
            DeviceFoundAlways deviceFoundAlways = this.deviceFoundAlways;
            if (deviceFoundAlways != null)
            {
                deviceFoundAlways.Invoke(wyBus, device, newDevice);
            }
        }

        private DeviceRemoved deviceRemoved;

        public event DeviceRemoved OnDeviceRemoved
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                deviceRemoved = (DeviceRemoved)Delegate.Combine(deviceRemoved, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                deviceRemoved = (DeviceRemoved)Delegate.Remove(deviceRemoved, value);
                GC.KeepAlive(this);
            }
        }
        protected void raise_OnDeviceRemoved(WyBus wyBus, WyBusDevice device)
        {
            DeviceRemoved deviceRemoved = this.deviceRemoved;
            if (deviceRemoved != null)
            {
                deviceRemoved.Invoke(wyBus, device);
            }
        }

        private DeviceStatus deviceStatus;

        public event DeviceStatus OnDeviceStatus
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                deviceStatus = (DeviceStatus)Delegate.Combine(deviceStatus, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                deviceStatus = (DeviceStatus)Delegate.Remove(deviceStatus, value);
                GC.KeepAlive(this);
            }
        }
        protected void raise_OnDeviceStatus(WyBus wyBus, WyBusDevice device, EWyBusDeviceStatus status)
        {
            DeviceStatus deviceStatus = this.deviceStatus;
            if (deviceStatus != null)
            {
                deviceStatus.Invoke(wyBus, device, status);
            }
        }

        private KeyPressed keyPressed;

        public event KeyPressed OnKeyPressed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                keyPressed = (KeyPressed)Delegate.Combine(keyPressed, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                keyPressed = (KeyPressed)Delegate.Remove(keyPressed, value);
                GC.KeepAlive(this);
            }
        }
        protected void raise_OnKeyPressed(WyBus wyBus, WyBusKeyType keyType, string keyValue)
        {
            KeyPressed keyPressed = this.keyPressed;
            if (keyPressed != null)
            {
                keyPressed.Invoke(wyBus, keyType, keyValue);
            }
        }

        private ProgressUpdate progressUpdate;

        public event ProgressUpdate OnProgressUpdate
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                progressUpdate = (ProgressUpdate)Delegate.Combine(progressUpdate, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                progressUpdate = (ProgressUpdate)Delegate.Remove(progressUpdate, value);
                GC.KeepAlive(this);
            }
        }
        protected void raise_OnProgressUpdate(int progress)
        {
            ProgressUpdate progressUpdate = this.progressUpdate;
            if (progressUpdate != null)
            {
                progressUpdate.Invoke(progress);
            }
        }

        private TemperatureReceived temperatureReceived;

        public event TemperatureReceived OnTemperatureReceived
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                temperatureReceived = (TemperatureReceived)Delegate.Combine(temperatureReceived, value);
                GC.KeepAlive(this);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                temperatureReceived = (TemperatureReceived)Delegate.Remove(temperatureReceived, value);
                GC.KeepAlive(this);
            }
        }
        protected void raise_OnTemperatureReceived(WyBus wyBus, WyBusMeasuringDevice device, WyBusValue value)
        {
            TemperatureReceived temperatureReceived = this.temperatureReceived;
            if (temperatureReceived != null)
            {
                temperatureReceived.Invoke(wyBus, device, value);
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Lazily created shared instance behind DefaultInstance.
        /// </summary>
        private static WyBus m_defaultInstance;

        private readonly List<WyBusDevice> m_deviceObjList;

        /// <summary>
        /// When null, every Raise method invokes subscribers on whatever thread called it.
        /// </summary>
        private Dispatcher m_eventDispatcher;

        /// <summary>
        /// One slot shared by scans and firmware updates. It is non-null while a job runs and is
        /// reset to null by the completion handler, which lets the next job start.
        /// </summary>
        private BackgroundWorker m_listDevicesBackgroundWorker;
        /// <summary>
        /// Signalled from DoWork once a scan or update has produced its result. It is reset just
        /// before each new job starts.
        /// </summary>
        private AutoResetEvent m_listDevicesAutoResetEvent;

        /// <summary>
        /// Set true when an async scan or firmware update is requested. RaiseOnProgressUpdateEvent
        /// recomputes it from each progress value.
        /// </summary>
        private bool m_isSearching;
        /// <summary>
        /// StopSampling replaces this with an empty array, so ConnectedMeasuringDevices is never
        /// left holding devices from a stopped run.
        /// </summary>
        private WyBusMeasuringDevice[] m_selectedDevices;
        private long m_samplingTimeMs;
        /// <summary>
        /// Decides whether a lookup string is treated as a URL or as a name. GetInterface compares
        /// against the regex's first capture group.
        /// </summary>
        private Regex m_reUrlCheck;
        /// <summary>
        /// Native bus handle passed to every Module1 call. deInitialize treats 0 as already
        /// released.
        /// </summary>
        private ulong m_wyBusHandle;

        /// <summary>
        /// Cached results read by the GetInterface lookups.
        /// </summary>
        private List<WyBusInterface> m_availableInterfaces;
        /// <summary>
        /// Cached device list used by the GetDevice lookups and by AvailableMeasuringDevices.
        /// RaiseOnDeviceRemovedEventCLR removes entries from it.
        /// </summary>
        private List<WyBusDevice> m_availableDevices;
        #endregion

        #region Constructors
        public WyBus (string iniFile, string logFilePath, int maxSizeKb, int backupCount, bool synchLogging, string instanceName,
            bool logStdout, bool searchForLegacyPorts, WyBusLogLevel fileLogLevel, wyBusLib.EPortDetectionType detectionType)
          : this(iniFile, logFilePath, maxSizeKb, backupCount, instanceName, WyBusLogLevel.Info, WyBusLogLevel.Info, Calsaria.WyBus.PortDetectionType.All)
        {
        }

        /// <summary>
        /// Releases the native bus through Module1.ReleaseBus. This is the path Dispose takes.
        /// </summary>
        private void deInitializeBus()
        {
            Module1.ReleaseBus(this.m_wyBusHandle);
            GC.KeepAlive(this);
        }

        public void loadIniFile()
        {
            this.loadIniFile("");
        }
        #endregion

        #region Properties
        /// <summary>
        /// The getter creates an instance with the parameterless constructor on first read.
        /// Assigning null makes the next read create a fresh one.
        /// </summary>
        public static WyBus DefaultInstance
        {
            get
            {
                if (m_defaultInstance == null)
                {
                    m_defaultInstance = new WyBus();
                }
                return m_defaultInstance;
            }
            set
            {
                m_defaultInstance = value;
            }
        }

        public Dispatcher EventDispatcher
        {
            get { return m_eventDispatcher; }
            set { m_eventDispatcher = value; }
        }

        /// <summary>
        /// Each read calls GetVersion, so the value is fetched again every time.
        /// </summary>
        public string Version
        {
            get { return GetVersion(); }
        }

        public List<WyBusInterface> AvailableInterfaces
        {
            get { return m_availableInterfaces; }
        }

        public List<WyBusDevice> AvailableDevices
        {
            get { return m_availableDevices; }
        }

        /// <summary>
        /// Builds a new list on each read, keeping only entries that are WyBusMeasuringDevice and
        /// sorting them with Module1.CompareDevicesByName. Changing the returned list does not
        /// change m_availableDevices.
        /// </summary>
        public List<WyBusMeasuringDevice> AvailableMeasuringDevices
        {
            get
            {
                List<WyBusMeasuringDevice> measuringDevices = new List<WyBusMeasuringDevice>();
                foreach (WyBusDevice device in m_availableDevices)
                {
                    if (device is WyBusMeasuringDevice)
                    {
                        measuringDevices.Add((WyBusMeasuringDevice)device);
                    }
                }
                measuringDevices.Sort(Module1.CompareDevicesByName);
                GC.KeepAlive(this);
                return measuringDevices;
            }
        }

        public WyBusMeasuringDevice[] ConnectedMeasuringDevices
        {
            get { return m_selectedDevices; }
        }

        public bool IsSearching
        {
            get { return m_isSearching; }
        }

        /// <summary>
        /// Each read asks the native side through getProgress, so the value is not cached.
        /// </summary>
        public int Progress
        {
            get { return getProgress(); }
        }
        #endregion

        #region Background workers
        /// <summary>
        /// Runs on a worker thread. It sets the AutoResetEvent right after ListDevices returns, so
        /// waiters wake before ListDevicesCompleted delivers the callback.
        /// </summary>
        private void ListDevicesDoWork(object sender, DoWorkEventArgs e)
        {
            ScanAsyncData scanData = (ScanAsyncData)e.Argument;
            scanData.Result = ListDevices(scanData.ScanRanges);
            e.Result = scanData;
            m_listDevicesAutoResetEvent.Set();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs when the worker finishes. It passes the scanned list to the caller's callback, if
        /// one was given, then frees the worker slot so another scan or update can start.
        /// </summary>
        private void ListDevicesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ScanAsyncData scanData = (ScanAsyncData)e.Result;
            if (scanData.ScanCompleteCallback != null)
            {
                scanData.ScanCompleteCallback.Invoke(scanData.Result);
            }
            m_listDevicesBackgroundWorker = null;
        }

        /// <summary>
        /// A WyBusException from firmwareUpdate becomes its ErrorCode, so the result is 0 on
        /// success and the error code otherwise. Other exception types are not caught here.
        /// </summary>
        private void FwUpdateDoWork(object sender, DoWorkEventArgs e)
        {
            FwUpdateAsyncData updateData = (FwUpdateAsyncData)e.Argument;
            int result = 0;
            try
            {
                firmwareUpdate(updateData.device, updateData.firmware);
            }
            catch (WyBusException ex)
            {
                result = ex.ErrorCode;
            }
            updateData.result = result;
            e.Result = updateData;
            m_listDevicesAutoResetEvent.Set();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Hands the result code to the callback and then frees the shared worker slot, just as
        /// ListDevicesCompleted does for scans.
        /// </summary>
        private void FwUpdateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FwUpdateAsyncData updateData = (FwUpdateAsyncData)e.Result;
            if (updateData.fwUpdateCompleteCallback != null)
            {
                updateData.fwUpdateCompleteCallback.Invoke(updateData.result);
            }
            m_listDevicesBackgroundWorker = null;
        }
        #endregion

        /// <summary>
        /// Builds the native read option from the flags. Angle assigns the Angle bit and
        /// Temperature ORs in the Temperature bit. For example, Angle|Temperature gives both bits,
        /// Temperature alone gives only Temperature, and neither flag passes 0.
        /// </summary>
        public void StartSampling(WyBusValueType valueTypes, ValueType samplingTime, ValueType temporalBufferLength, params WyBusMeasuringDevice[] devices)
        {
            wyBusLib.EReadOption readOption = 0;
            if (valueTypes.HasFlag(WyBusValueType.Angle))
            {
                readOption = wyBusLib.EReadOption.Angle;
            }
            if (valueTypes.HasFlag(WyBusValueType.Temperature))
            {
                readOption |= wyBusLib.EReadOption.Temperature;
            }
            StartSampling(readOption, samplingTime, temporalBufferLength, devices);
        }

        #region Event raising
        /// <summary>
        /// m_isSearching is updated on the calling thread before any marshalling. For example,
        /// progress 42 gives true and progress 100 gives false, whether the event is raised now or
        /// queued.
        /// </summary>
        internal void RaiseOnProgressUpdateEvent(int progress)
        {
            m_isSearching = progress != 100;
            Dispatcher eventDispatcher = m_eventDispatcher;
            if (eventDispatcher != null && !eventDispatcher.CheckAccess())
            {
                // Queues this same method on the dispatcher without waiting for it. The flag is
                // then set a second time when the queued call runs.
                m_eventDispatcher.BeginInvoke(new ProgressUpdate(RaiseOnProgressUpdateEvent), new object[1]
                {
                    progress
                });
            }
            else
            {
                ProgressUpdate progressUpdate = this.progressUpdate;
                if (progressUpdate != null)
                {
                    progressUpdate.Invoke(progress);
                }
            }
        }

        internal void RaiseOnDeviceFoundEventCLR(WyBusDevice device)
        {
            // A null device is ignored, so no event is raised and nothing is queued.
            if (device == null)
            {
                return;
            }
            Dispatcher eventDispatcher = m_eventDispatcher;
            if (eventDispatcher != null && !eventDispatcher.CheckAccess())
            {
                m_eventDispatcher.BeginInvoke(new _DeviceFound(RaiseOnDeviceFoundEventCLR), new object[1]
                {
                    device
                });
            }
            else
            {
                DeviceFound deviceFound = this.deviceFound;
                if (deviceFound != null)
                {
                    deviceFound(this, device);
                }
            }
        }

        internal void RaiseOnDeviceFoundAlwaysEventCLR(WyBusDevice device, bool newDevice)
        {
            if (device == null)
            {
                return;
            }
            Dispatcher eventDispatcher = m_eventDispatcher;
            if (eventDispatcher != null && !eventDispatcher.CheckAccess())
            {
                m_eventDispatcher.BeginInvoke(new _DeviceFoundAlways(RaiseOnDeviceFoundAlwaysEventCLR), new object[2]
                {
                    device,
                    newDevice
                });
            }
            else
            {
                DeviceFoundAlways deviceFoundAlways = this.deviceFoundAlways;
                if (deviceFoundAlways != null)
                {
                    deviceFoundAlways(this, device, newDevice);
                }
            }
        }

        /// <summary>
        /// On the dispatcher thread, subscribers run first and the device is removed from
        /// m_availableDevices afterwards. Handlers can still find the device through GetDevice
        /// while they run.
        /// </summary>
        internal void RaiseOnDeviceRemovedEventCLR(WyBusDevice device)
        {
            if (device != null)
            {
                Dispatcher eventDispatcher = m_eventDispatcher;
                if (eventDispatcher != null && !eventDispatcher.CheckAccess())
                {
                    m_eventDispatcher.BeginInvoke(new _DeviceRemoved(RaiseOnDeviceRemovedEventCLR), new object[1]
                    {
                        device
                    });
                }
                else
                {
                    DeviceRemoved deviceRemoved = this.deviceRemoved;
                    if (deviceRemoved != null)
                    {
                        deviceRemoved(this, device);
                    }
                    // Removal happens only in this branch. A cross-thread call removes the device
                    // later, when the queued call runs.
                    this.m_availableDevices.Remove(device);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Unlike the device events, there is no null check here. keyValue is passed through as
        /// given.
        /// </summary>
        internal void RaiseOnKeyPressedEvent(WyBusKeyType keyType, string keyValue)
        {
            Dispatcher eventDispatcher = m_eventDispatcher;
            if (eventDispatcher != null && !eventDispatcher.CheckAccess())
            {
                m_eventDispatcher.BeginInvoke(new _KeyPressed(RaiseOnKeyPressedEvent), new object[2]
                {
                    keyType,
                    keyValue
                });
            }
            else
            {
                KeyPressed keyPressed = this.keyPressed;
                if (keyPressed != null)
                {
                    keyPressed(this, keyType, keyValue);
                }
            }
        }

        internal void RaiseDeviceStatusEvent(string deviceName, EWyBusDeviceStatus status)
        {
            Dispatcher eventDispatcher = m_eventDispatcher;
            if (eventDispatcher != null && !eventDispatcher.CheckAccess())
            {
                m_eventDispatcher.BeginInvoke(new _DeviceStatus(RaiseDeviceStatusEvent), new object[2]
                {
                    deviceName,
                    status
                });
            }
            else
            {
                // Any device type is reported. An unknown name gives null, and the status is then
                // dropped without raising the event.
                WyBusDevice device = GetDevice(deviceName);
                if (device != null)
                {
                    DeviceStatus deviceStatus = this.deviceStatus;
                    if (deviceStatus != null)
                    {
                        deviceStatus(this, device, status);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads progress from the native side for the current handle.
        /// </summary>
        internal int getProgress()
        {
            int progress = Module1.GetProgress(m_wyBusHandle);
            GC.KeepAlive(this);
            return progress;
        }

        internal ulong GetWyBusHandle()
        {
            return m_wyBusHandle;
        }

        /// <summary>
        /// The two levels map onto wyBusLib.ELogLevels by cast, so the managed and native enums
        /// must keep matching numeric values.
        /// </summary>
        public void SetLogLevel(WyBusLogLevel lvl, WyBusLogLevel fileLvl)
        {
            Module1.SetLogLevels(m_wyBusHandle, (wyBusLib.ELogLevels)lvl, (wyBusLib.ELogLevels)fileLvl);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Zeroing the handle makes a second call do nothing. Methods called afterwards pass 0 to
        /// Module1.
        /// </summary>
        public void deInitialize()
        {
            if (m_wyBusHandle != 0ul)
            {
                Module1.ReleaseBus(m_wyBusHandle);
                m_wyBusHandle = 0ul;
            }
        }

        public void SetOversamplingRatio(int ratio)
        {
            Module1.SetOversamplingRatio(m_wyBusHandle, ratio);
            GC.KeepAlive(this);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public List<CWyBusLicense> GetLicenses()
        {
            // "*" is passed as the license selector, so the call is not limited to one named
            // license.
            return GetLicense("*");
        }

        /// <summary>
        /// Returns the first cached device matching both address and sub-address, or null when none
        /// matches.
        /// </summary>
        public WyBusDevice GetDevice(int address, int subAddress)
        {
            foreach (WyBusDevice device in m_availableDevices)
            {
                if (device.Address == address && device.SubAddress == subAddress)
                {
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses sub-address 1. For example, GetDevice(5) is the same as GetDevice(5, 1).
        /// </summary>
        public WyBusDevice GetDevice(int address)
        {
            return GetDevice(address, 1);
        }

        /// <summary>
        /// If the string matches m_reUrlCheck, only device URLs are compared. Otherwise names are
        /// tried first, then serial numbers. A serial number only matches a device with SubAddress
        /// 1, so among several sub-devices that share a serial only the first is returned.
        /// Comparisons are exact and case-sensitive.
        /// </summary>
        public WyBusDevice GetDevice(string deviceName)
        {
            bool isUrl = m_reUrlCheck.Match(deviceName).Success;
            foreach (WyBusDevice device in m_availableDevices)
            {
                if (isUrl)
                {
                    if (device.URL.Equals(deviceName))
                    {
                        return device;
                    }
                }
                else if (device.Name.Equals(deviceName))
                {
                    return device;
                }
            }
            if (!isUrl)
            {
                foreach (WyBusDevice device in m_availableDevices)
                {
                    if (device.SerialNumber.Equals(deviceName) && device.SubAddress == 1)
                    {
                        return device;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Names are tried against all measuring devices before any serial number is tried, so a
        /// name match wins even if it comes later in the list. Each loop rebuilds and re-sorts
        /// AvailableMeasuringDevices.
        /// </summary>
        public WyBusMeasuringDevice GetMeasuringDevice(string deviceName)
        {
            foreach (WyBusMeasuringDevice device in AvailableMeasuringDevices)
            {
                if (device.Name.Equals(deviceName))
                {
                    return device;
                }
            }
            foreach (WyBusMeasuringDevice device in AvailableMeasuringDevices)
            {
                if (device.SerialNumber.Equals(deviceName))
                {
                    return device;
                }
            }
            return null;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public void SetTrace(bool fOn)
        {
            // Trace on sets both the console and file levels to Debug, and trace off sets both to
            // Info. Any separate levels set through SetLogLevel are overwritten.
            wyBusLib.ELogLevels level = fOn ? wyBusLib.ELogLevels.Debug : wyBusLib.ELogLevels.Info;
            Module1.SetLogLevels(m_wyBusHandle, level, level);
            GC.KeepAlive(this);
        }

        public List<WyBusInterface> ListInterfaces()
        {
            // Switches native port detection to All before refreshing, so any narrower detection
            // type chosen earlier is replaced from here on.
            Module1.SetPortDetection(m_wyBusHandle, wyBusLib.EPortDetectionType.All);
            GC.KeepAlive(this);
            return RefreshInterfaces();
        }

        /// <summary>
        /// Linear search of the cached interfaces by PortId. Returns null if RefreshInterfaces has
        /// not yet listed a matching port.
        /// </summary>
        public WyBusInterface GetInterface(ulong portId)
        {
            foreach (WyBusInterface wyBusInterface in m_availableInterfaces)
            {
                if (wyBusInterface.PortId == portId)
                {
                    return wyBusInterface;
                }
            }
            return null;
        }

        public WyBusInterface GetInterface(string interfaceName)
        {
            bool isUrl = false;
            // The input is lowercased before both comparisons, so URLs and names are both
            // compared lowercased on both sides.
            interfaceName = interfaceName.ToLower();
            // Matching runs on the lowercased string, so the captured URL part is lowercase too.
            Match match = m_reUrlCheck.Match(interfaceName);
            if (match.Success)
            {
                interfaceName = match.Groups[1].Value;
                isUrl = true;
            }
            foreach (WyBusInterface wyBusInterface in m_availableInterfaces)
            {
                if (isUrl)
                {
                    if (wyBusInterface.URL.ToLower().Equals(interfaceName))
                    {
                        return wyBusInterface;
                    }
                }
                else if (wyBusInterface.Name.ToLower().Equals(interfaceName))
                {
                    return wyBusInterface;
                }
            }
            return null;
        }

        public List<WyBusDevice> ListDevices(params WyBusInterface[] ifaces)
        {
            // Converts the interfaces to their URLs and reuses the string overload, so the same
            // four scan ranges apply.
            List<WyBusDevice> devices = ListDevices(Module1.GetInterfaceUrls(ifaces));
            GC.KeepAlive(this);
            return devices;
        }

        public List<WyBusDevice> ListDevices(params string[] portUrls)
        {
            // Four ranges are scanned over the same port URLs: Standard with 1 and 20, Extended
            // with 1 and 120, and BtBLE and BtLegacy each with 1 and 1.
            ScanRange[] scanRanges = new ScanRange[4];
            scanRanges[0] = new ScanRange(1, 20, WyBusProtocolType.Standard, portUrls);
            scanRanges[1] = new ScanRange(1, 120, WyBusProtocolType.Extended, portUrls);
            scanRanges[2] = new ScanRange(1, 1, WyBusProtocolType.BtBLE, portUrls);
            scanRanges[3] = new ScanRange(1, 1, WyBusProtocolType.BtLegacy, portUrls);
            return ListDevices(scanRanges);
        }

        public List<WyBusDevice> ListDevices()
        {
            // Passes an empty range array straight to the ScanRange overload.
            return ListDevices(new ScanRange[0]);
        }

        /// <summary>
        /// If a scan or firmware update is already running, no new work starts and the existing
        /// event is returned, but m_isSearching is still set true. The event is reset before
        /// RunWorkerAsync, so a waiter only sees this job's signal.
        /// </summary>
        public AutoResetEvent ListDevicesAsync(ScanComplete scanDoneCallback, params ScanRange[] scanRanges)
        {
            m_isSearching = true;
            if (m_listDevicesAutoResetEvent == null)
            {
                m_listDevicesAutoResetEvent = new AutoResetEvent(false);
            }
            if (m_listDevicesBackgroundWorker == null)
            {
                ScanAsyncData scanData = new ScanAsyncData();
                m_listDevicesBackgroundWorker = new BackgroundWorker();
                m_listDevicesBackgroundWorker.DoWork += new DoWorkEventHandler(ListDevicesDoWork);
                m_listDevicesBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ListDevicesCompleted);
                scanData.ScanCompleteCallback = scanDoneCallback;
                scanData.ScanRanges = scanRanges;
                // Sleep(0) gives up the rest of the time slice to other ready threads before the
                // worker is started.
                Thread.Sleep(0);
                m_listDevicesAutoResetEvent.Reset();
                m_listDevicesBackgroundWorker.RunWorkerAsync(scanData);
            }
            GC.KeepAlive(this);
            return m_listDevicesAutoResetEvent;
        }

        public AutoResetEvent ListDevicesAsync(ScanComplete scanDoneCallback, params WyBusInterface[] ifaces)
        {
            // Converts the interfaces to URLs and hands them to the string overload.
            AutoResetEvent autoResetEvent = ListDevicesAsync(scanDoneCallback, Module1.GetInterfaceUrls(ifaces));
            GC.KeepAlive(this);
            return autoResetEvent;
        }

        public AutoResetEvent ListDevicesAsync(ScanComplete scanDoneCallback, params string[] portUrls)
        {
            ScanRange[] scanRanges = new ScanRange[4];
            scanRanges[0] = new ScanRange(1, 20, WyBusProtocolType.Standard, portUrls);
            // The asynchronous scan covers the same ranges as the synchronous one.
            scanRanges[1] = new ScanRange(1, 120, WyBusProtocolType.Extended, portUrls);
            scanRanges[2] = new ScanRange(1, 1, WyBusProtocolType.BtBLE, portUrls);
            scanRanges[3] = new ScanRange(1, 1, WyBusProtocolType.BtLegacy, portUrls);
            return ListDevicesAsync(scanDoneCallback, scanRanges);
        }

        public void Cancel()
        {
            // Passes the current handle to Module1.CancelRunningCommand.
            Module1.CancelRunningCommand(m_wyBusHandle);
            GC.KeepAlive(this);
        }

        public void clearDeviceList()
        {
            // Any nonzero error code becomes a WyBusException, and 0 returns normally.
            wyBusLib.EError error = Module1.ClearDeviceList(m_wyBusHandle);
            if (error != 0)
            {
                throw new WyBusException(null, error);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Uses the same worker slot and event as ListDevicesAsync. Calling this during a scan
        /// starts no update, and the callback is never invoked for this request.
        /// </summary>
        public AutoResetEvent firmwareUpdateAsync(FirmwareUpdateComplete fwUpdateDoneCallback, WyBusDevice device, CWyBusFirmware firmware)
        {
            m_isSearching = true;
            if (m_listDevicesAutoResetEvent == null)
            {
                m_listDevicesAutoResetEvent = new AutoResetEvent(false);
            }
            if (m_listDevicesBackgroundWorker == null)
            {
                FwUpdateAsyncData updateData = new FwUpdateAsyncData();
                m_listDevicesBackgroundWorker = new BackgroundWorker();
                m_listDevicesBackgroundWorker.DoWork += new DoWorkEventHandler(FwUpdateDoWork);
                m_listDevicesBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FwUpdateCompleted);
                updateData.fwUpdateCompleteCallback = fwUpdateDoneCallback;
                updateData.device = device;
                updateData.firmware = firmware;
                Thread.Sleep(0);
                m_listDevicesAutoResetEvent.Reset();
                m_listDevicesBackgroundWorker.RunWorkerAsync(updateData);
            }
            GC.KeepAlive(this);
            return m_listDevicesAutoResetEvent;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public void StartFrequencySampling(ValueType samplingTime, ValueType temporalBufferLength, params WyBusMeasuringDevice[] devices)
        {
            // Same sampling path as StartSampling, but with the Frequency read option only.
            StartSampling(wyBusLib.EReadOption.Frequency, samplingTime, temporalBufferLength, devices);
        }

        public void StopSampling()
        {
            // m_selectedDevices is cleared whether or not the native call succeeds. The exception
            // is thrown afterwards, so after a failed stop the list is already empty.
            wyBusLib.EError error = Module1.SetSamplingEnabled(m_wyBusHandle, false);
            m_selectedDevices = new WyBusMeasuringDevice[0];
            if (error != 0)
            {
                throw new WyBusException(null, error);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public void CancelDetectDeviceConnected()
        {
            wyBusLib.EError error = Module1.CancelDetectDeviceConnected(m_wyBusHandle);
            if (error != 0)
            {
                throw new WyBusException(null, error);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Looks the name up in the WyBusCLR.Resource resources of this assembly. A missing name
        /// falls back to the "elementSensor" image. A new ResourceManager is created on every call.
        /// </summary>
        public static Bitmap GetDeviceIcon(string name)
        {
            ResourceManager resourceManager = new ResourceManager("WyBusCLR.Resource", Assembly.GetExecutingAssembly());
            Bitmap icon = (Bitmap)resourceManager.GetObject(name);
            if (icon == null)
            {
                icon = (Bitmap)resourceManager.GetObject("elementSensor");
            }
            return icon;
        }

        public void dumpStatus()
        {
            // Passes the handle to Module1.DumpStatus.
            Module1.DumpStatus(m_wyBusHandle);
            GC.KeepAlive(this);
        }

        public void dumpRunningCommand()
        {
            Module1.DumpRunningCommand(m_wyBusHandle);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Passes the handle to Module1.SimulateTrigger.
        /// </summary>
        public void TestSimulateTrigger()
        {
            Module1.SimulateTrigger(m_wyBusHandle);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The native bus is released only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                deInitializeBus();
            }
        }

        /// <summary>
        /// Releases the bus, then tells the GC that no finalizer run is needed for this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
