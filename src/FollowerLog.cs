using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Xml;

using System.Windows;

using System.Threading;

using System.IO;

using System.Xml.XPath;

using Microsoft.Win32;

using FollowerCore;
using System.Diagnostics;
using System.Timers;

using System.Reflection;
using System.Security.Principal;

using System.ServiceProcess;


namespace FollowerCore.Utilities
{
    public class FollowerLog
    {
        XmlDocument _logFile;

        static FollowerLog _FollowerLog;

        XmlElement _rootNode;

        System.Timers.Timer _timer;

        static Level _logLevel = Level.NORMAL;

        string _logFileName;

        int _numberOfLogEntries = 0;

        static bool? _isDebug;

        /// <summary>
        /// Runs once, on first use of any FollowerLog member, so every static Log call shares this
        /// single instance and file.
        /// </summary>
        static FollowerLog()
        {
           

            _FollowerLog = new FollowerLog(LogFilePath);

        }


        public static Level LogLevel
        {
            get { return _logLevel; }
            set { _logLevel = value; }
        }

        public static bool IsDetailedLogging
        {
            get { return _logLevel == Level.DETAILED; }
        }

        /// <summary>
        /// Log file path  - This file is used by the FollowerCore application to write various debug messages
        /// </summary>
        public static String LogFilePath
        {
            get
            {
                if (FollowerLog.ApplicationFolder != null)
                {
                    return FollowerLog.ApplicationFolder + "\\FollowerLog.xml";
                }

                return null;
            }
        }

        public static String ApplicationFolder
        {
            get
            {
                // Sets the ApplicationFolder property to directory store the Logs, Settings and other application specific files.
                string sAppFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // GetFolderPath yields an empty string when the folder is unavailable; the current
                // directory is then used. Example: LocalApplicationData plus "Callario\Flow", with
                // FollowerLog.xml appended by LogFilePath.
                return System.IO.Path.Combine(sAppFolder.Length > 0 ? sAppFolder : Environment.CurrentDirectory, @"Callario\Flow");
            }
        }

        /// <summary>
        /// Log to out file ontent
        /// </summary>
        /// <param name="location"></param>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        public static void Log(String location, Severity severity, String message)
        {
            _FollowerLog._Log(location, severity, message);
        }

        /// <summary>
        /// Writes an exception to the log file
        /// </summary>
        /// <param name="location"></param>
        /// <param name="severity"></param>
        /// <param name="e"></param>
        public static void Log(String location, Severity severity, Exception e)
        {
            _FollowerLog._Log(location, severity, e);
        }

        /// <summary>
        /// Writes the messgae and the exception to the log
        /// </summary>
        /// <param name="location"></param>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        /// <param name="e"></param>
        public static void Log(String location, Severity severity, String message, Exception e)
        {
            _FollowerLog._Log(location, severity, message, e);
        }

        public static void SaveOnExit()
        {
            _FollowerLog.Save();
        }
        public FollowerLog(String logFileName)
        {

            _logFileName = logFileName;

            _logFile = new XmlDocument();

            _rootNode = _logFile.CreateElement("FollowerLog");

            _logFile.AppendChild(_rootNode);

            // System.Timers.Timer repeats by default, so Save runs on a thread-pool thread about
            // once a second for the life of the process.
            _timer = new System.Timers.Timer(1000); // Initial interval 1 second

            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);

            _timer.Enabled = true;

            //Attach the app exit handler

            if (Application.Current != null)
            {
                // Without a WPF Application (service or console host) no exit hook exists, and
                // only the timer or SaveOnExit writes the file.
                Application.Current.Exit += new ExitEventHandler(Current_Exit);
            }
        }

        void Current_Exit(object sender, ExitEventArgs e)
        {
            // The timer is stopped first so a tick cannot run Save alongside this final one.
            _timer.Enabled = false; // Stope the timer
            this.Save();
        }


        /// <summary>
        /// Exceptions are caught here because the Elapsed event runs on a pool thread; they go to
        /// Trace and the event log instead.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // If new entries are found then save the log file
                _FollowerLog.Save();
            }
            catch (Exception E)
            {
                Trace.WriteLine("FollowerLog::_timer_Elapsed(): Error while saving log, Please see EventLog for information" + E.Message);

                LogToEvent(E, "FollowerLog::_timer_Elapsed(): Error while saving log" + E.Message);
            }
        }

        bool Save()
        {
            // Taking the same lock as _Log keeps entries from being appended while the document is
            // being serialized.
            Monitor.Enter(_logFile);

            try
            {
                // Entries are only ever appended, so a larger child count means unsaved entries;
                // an unchanged count makes the timer tick do nothing.
                if (_numberOfLogEntries < _rootNode.ChildNodes.Count)	// New entry has been written to teh log  
                {
                    _numberOfLogEntries = _rootNode.ChildNodes.Count;
                    lock (this)
                    {
                        if (_logFileName != null)
                            _logFile.Save(_logFileName);
                    }
                }
            }
            catch (Exception E)
            {

                // XmlDocument.Save does not create missing folders, so the folder and an empty
                // file are created here for a later save to find.
                if (!Directory.Exists(_logFileName))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_logFileName));
                }

                if (!File.Exists(_logFileName))
                {
                    File.Create(_logFileName).Dispose();
                }

                LogToEvent(E, _logFile.InnerXml);
            }
            finally
            {
                Monitor.Exit(_logFile);
            }

            return true;
        }

        /// <summary>
        /// Writes the message and the exception chain to the "Flow" event log
        /// </summary>
        /// <param name="myError"></param>
        /// <param name="messageBody"></param>
        protected void LogToEvent(Exception myError, String messageBody)
        {
            try
            {
                String logName = "Flow";
                String sSource = "Flow";

                String sEvent = messageBody;

                messageBody = messageBody + "\r\n\r\n";


                // Stops once an exception has no InnerException.
                while (myError.InnerException != null)
                {
                    // Current Exception
                    sEvent = sEvent + "Message\r\n" + myError.Message.ToString() + "\r\n\r\n";
                    sEvent = sEvent + "Source\r\n" + myError.Source + "\r\n\r\n";
                    sEvent = sEvent + "Target site\r\n" + myError.TargetSite.ToString() + "\r\n\r\n";
                    sEvent = sEvent + "Stack trace\r\n" + myError.StackTrace + "\r\n\r\n";

                    myError = myError.InnerException;
                }

                // CreateEventSource needs rights to write the machine's event log registration; a
                // failure lands in the catch below and is dropped.
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, logName);
                }

                // Checked again so WriteEntry is only attempted once the source is registered.
                if (EventLog.SourceExists(sSource))
                {
                    EventLog myLog = new EventLog(logName);
                    myLog.Source = sSource;
                    myLog.WriteEntry("An error occurred in Flow" + sSource + "\r\n\r\n" + sEvent, EventLogEntryType.Error);
                }

            }
            catch (Exception)
            {
                //This is a failure. Nothing more can be logged
            }
        }

        protected void LogToEvent(String message)
        {
            try
            {
                // Create the source, if it does not already exist.
                /* Example Registry entries
                 * HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\EventLog\Application\
                 * ->Log Name				Flow
                 * ->Log Path				C:\Windows\Sysnative\winevt\Logs\Flow.evtx
                 * ->Source					Flow
                 * ->Src Log File			
                 * ->Src Message			

                 * */

                String logName = "Flow";

                String sSource = "Flow";

                String sEvent = message;

                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, logName);
                }

                // Check to make sure the source was really created
                if (EventLog.SourceExists(sSource))
                {
                    EventLog myLog = new EventLog(logName);
                    myLog.Source = sSource;

                    myLog.WriteEntry("An error occurred in Flow \r\n\r\n" + sEvent, EventLogEntryType.Error);
                }

            }
            catch (Exception)
            {
                //This is a failure. Nothing more can be logged
            }
        }

        /// <summary>
        /// Returns true if the host application is running a debug build. 
        /// </summary>
        public static bool IsDebug
        {
            get
            {
                

                // Computed once and cached; later calls return the stored value.
                if (_isDebug == null)
                {
                    // GetExecutingAssembly is the assembly holding this class, so this reports how
                    // FollowerCore was built.
                    Object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Diagnostics.DebuggableAttribute), true);
                    if (attributes == null || attributes.Length == 0)
                    {
                        // No DebuggableAttribute is treated as a debug build.
                        _isDebug = true;
                    }
                    else
                    {
                        var att = (System.Diagnostics.DebuggableAttribute)attributes[0];
                        // JIT tracking is on for assemblies built with debug information.
                        _isDebug = att.IsJITTrackingEnabled;
                    }
                }

                return _isDebug.Value;
            }
        }

        private void _Log(String location, Severity severity, String message)
        {
            // Skip message if I am not in detailed logging and severity is not set to detailed
            if (severity == Severity.DETAILED && IsDetailedLogging == false)
            {
                return;
            }

            // Lock order is always _logFile then _rootNode in every _Log overload, and Save takes
            // only _logFile; keep this order in any new writer so two threads cannot each hold one
            // lock and wait for the other.
            Monitor.Enter(_logFile);

            Monitor.Enter(_rootNode);

            try
            {
                XmlElement childElement = _logFile.CreateElement("LogEntry");
                
                // Add attributes to the node

                
                AddElementNodes(ref childElement, location, severity, message, "");	// No source

                //Done with the Element create attributes for the node						
                _rootNode.AppendChild(childElement);
                
            }
            catch (Exception e)
            {
                Trace.WriteLine("FollowerLog::_Log(): Error while saving longing" + e.Message);

                LogToEvent(e, "FollowerLog::SaveLog(): Error while saving the long" + e.Message);
            }
            finally
            {
                Monitor.Exit(_logFile);
                Monitor.Exit(_rootNode);
            }
        }

        private void _Log(String location, Severity severity, Exception e)
        {
            Monitor.Enter(_logFile);

            Monitor.Enter(_rootNode);

            try
            {
                XmlElement childElement = _logFile.CreateElement("LogEntry");

                // Add attributes to the node
                AddElementNodes(ref childElement, location, severity, e.Message, e.Source);
                // Setting InnerText replaces every child of the element, so the stack trace must
                // be written before the InnerException children are added; reversing these steps
                // would wipe them.
                childElement.InnerText = e.StackTrace;

                // Add an XML elemnt for each innder elemetn
                // Trace up from innermost to find the cause
                if (e.InnerException != null)
                {
                    // Walks outward-in: the first InnerException child is the direct cause and the
                    // last is the innermost one.
                    Exception E = e.InnerException;

                    while (E != null)
                    {
                        AddExceptionDetails(childElement, E);

                        // Next exception
                        E = E.InnerException;
                    }
                }

                _rootNode.AppendChild(childElement);

            }
            catch (Exception E)
            {
                Trace.WriteLine("FollowerLog::_Log(): Error while saving longing" + E.Message);

                LogToEvent(E, "FollowerLog::_Log(): Error while saving the long" + E.Message);

            }
            finally
            {
                Monitor.Exit(_logFile);
                Monitor.Exit(_rootNode);
            }
        }

        private void _Log(String location, Severity severity, String Message, Exception e)
        {
            Monitor.Enter(_logFile);

            Monitor.Enter(_rootNode);

            try
            {
                XmlElement childElement = _logFile.CreateElement("LogEntry");

                // Add attributes to the node
                AddElementNodes(ref childElement, location, severity, Message + ", " + e.Message, e.Source);
                // Must stay ahead of the AddExceptionDetails loop, because assigning InnerText
                // removes any child elements already appended.
                childElement.InnerText = e.StackTrace;

                // Add an XML element for each inner element
                // Trace up from inner most to find the cause
                if (e.InnerException != null)
                {
                    Exception E = e.InnerException;

                    while (E != null)
                    {
                        AddExceptionDetails(childElement, E);

                        // Next exception
                        E = E.InnerException;
                    }
                }

                _rootNode.AppendChild(childElement);

            }
            catch (Exception E)
            {
                Trace.WriteLine("FollowerLog::_Log(): Error while saving longing" + E.Message);

                LogToEvent(E, "FollowerLog::_Log(): Error while saving the long" + E.Message);

            }
            finally
            {
                Monitor.Exit(_logFile);
                Monitor.Exit(_rootNode);
            }
        }
        /// <summary>
        /// Add the entry's attributes to the element
        /// </summary>
        /// <param name="element"></param>
        /// <param name="location"></param>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        /// <param name="source"></param>
        private void AddElementNodes(ref XmlElement element, String location, Severity severity, String message, String source)
        {
            // A failure part-way leaves the attributes added so far; the caller still appends the
            // element.
            try
            {
                // Add attributes to the node
                XmlAttribute attribute = _logFile.CreateAttribute("Time");
                // Local time in the current culture's format, so the Time text differs between
                // machines.
                attribute.Value = DateTime.Now.ToString();
                element.Attributes.Append(attribute);

                attribute = _logFile.CreateAttribute("Location");
                attribute.Value = location;
                element.Attributes.Append(attribute);

                attribute = _logFile.CreateAttribute("Severity");
                attribute.Value = severity.ToString();
                element.Attributes.Append(attribute);

                attribute = _logFile.CreateAttribute("Message");
                attribute.Value = message;
                element.Attributes.Append(attribute);

                attribute = _logFile.CreateAttribute("Source");
                attribute.Value = source;
                element.Attributes.Append(attribute);
            }
            catch (Exception E)
            {
                Trace.WriteLine("FollowerLog::AddElementNodes(): Error while adding element nodes" + E.Message);

                LogToEvent(E, "FollowerLog::AddElementNodes(): Error while adding element nodes" + E.Message);

            }
        }
        
        /// <summary>
        /// Add Each Exception as a child element
        /// </summary>
        /// <param name="parentElement"></param>
        /// <param name="e"></param>
        private void AddExceptionDetails(XmlElement parentElement, Exception e)
        {
            try
            {
            	XmlElement innerElement = _logFile.CreateElement("InnerException");
                // Add attributes to the node
                XmlAttribute attribute = _logFile.CreateAttribute("Message");
                attribute.Value = e.Message;
                innerElement.Attributes.Append(attribute);

                attribute = _logFile.CreateAttribute("Source");
                attribute.Value = e.Source;
                innerElement.Attributes.Append(attribute);

                // Copy the stack trace to the Child node's Inner text
                innerElement.InnerText = e.StackTrace;

                // Add the new Exception as a child node
                parentElement.AppendChild(innerElement);
            }
            catch (Exception Ex)
            {
                Trace.WriteLine("FollowerLog::AddElementNodes(): Error while adding exception details " + Ex.Message);

                LogToEvent(Ex, "FollowerLog::AddElementNodes(): Error while adding exception details " + Ex.Message);

            }
        }

    }

    /// <summary>
    /// Monitors a registry value. When it changes, fire an event.
    /// Mostly, this class exists for UI. The event fires on a worker thread, 
    /// so use BeginInvoke to send it back to the main thread. 
    /// 
    /// This class wraps the native RegNotifyChangeKeyValue method. (P/Invoke).
    /// This class is used by the configuration Client to updatd values dynamiccaly in the UI
    /// As the configuration settings have control over the UI of the configuration UI
    /// You can set notifications to the UI alone or to listeners (program that registers)
    /// </summary>

    public class RegistryMonitor<T>: IDisposable
    {

        /// <summary>
        /// Event fired when a RegistryMonitor event occurs.
        /// Event may fire on a secondary thread.
        /// Use Control.BeginInvoke to send it back to the main UI thread.
        /// </summary>
        public event EventHandler RegistryKeyChangedEvent;

        /// <summary>
        /// The change is logged even while notifications are paused; only the handlers are skipped.
        /// </summary>
        protected virtual void OnRegistryKeyChanged(RegistryValueEventArgs args)
        {
            FollowerLog.Log("RegistryMonitor::OnRegistryKeyChanged()",
                Severity.INFORMATION, RegistryUtils.GetKeyAndValueAsString<T>(_registryHive, _registryKey, _registryValueName, _defaultValue) + " Before: " + args.valueBefore.ToString() + " After: " + args.valueAfter.ToString());
            
            if (_pausedNotifying == false)
            {
                if (RegistryKeyChangedEvent != null)
                    RegistryKeyChangedEvent(this, args);
            }
        }


        /// <summary>
        /// Event fired when a RegistryMonitor event occurs.
        /// Event may fire on a secondary thread.
        /// Use Control.BeginInvoke to send it back to the main UI thread.
        /// </summary>
        public event System.IO.ErrorEventHandler ErrorEvent;


        /// <summary>
        /// Errors are also suppressed while paused.
        /// </summary>
        protected virtual void OnError(Exception e)
        {
            if (_pausedNotifying == false)
            {
                if (ErrorEvent != null)
                    ErrorEvent(this, new System.IO.ErrorEventArgs(e));
            }
        }


        private object _threadLock = new object();
        private ManualResetEvent _eventTerminate = new ManualResetEvent(false);


        /// <summary>
        /// Enumeration of possible types of registry events.
        /// </summary>
        public enum EventType
        {
            /// <summary>
            /// A new name-value pair was added.
            /// </summary>
            ValueAdded,

            /// <summary>
            /// An existing name-value pair was deleted.
            /// </summary>
            ValueDeleted,

            /// <summary>
            /// The value in an existing name-value pair changed.
            /// </summary>
            ValueModified,

            NoChange
        };


        /// <summary>
        /// Argument type for RegistryMonitor.Changed event.
        /// </summary>
        public class RegistryValueEventArgs : EventArgs
        {
            /// <summary>
            /// Construct a RegistryMonitor.Changed event argument.
            /// </summary>
            public RegistryValueEventArgs(EventType type, T valueBefore, T valueAfter)
            {
                this.type = type;
                this.valueBefore = valueBefore;
                this.valueAfter = valueAfter;
            }

            /// <summary>
            /// The type of event that was fired. 
            /// </summary>
            public EventType type;

               
            /// <summary>
            /// The value of the registry entry before the event was 
            /// fired. (Stored as of the last firing of the event.)
            /// </summary>
            public T valueBefore;

            /// <summary>
            /// The value of the registry entry after the event was 
            /// fired. 
            /// </summary>
            public T valueAfter;
        }

        /// <summary>
        /// Name of registry key being monitored.
        /// </summary>
        private RegistryHive _registryHive;

        private String _registryKey;

        public String _registryValueName = null;

        private T _defaultValue;


        /// <summary>
        /// True if the call has been asked for all notifications to be suppressed
        /// </summary>
        private bool _pausedNotifying = false;

        private Thread _thread;

        private bool _disposed;

        public RegistryMonitor(RegistryHive registryHive, String keyPath, String valueName, T defaultValue)
        {


            this._registryHive = registryHive;
            this._registryKey = keyPath;
            this._registryValueName = valueName;
            this._defaultValue = defaultValue;

            this._pausedNotifying = false;

            // Validation happens after the fields are set, so a rejected T still leaves a partly
            // built instance that throws here.
            if (RegistryUtils.CheckType(defaultValue) == false)
            {
                throw new ArgumentException();
            }

            // Only a missing key triggers the default write; an existing key without this value is
            // left as is.
            if (RegistryUtils.KeyExists(registryHive, keyPath) == false)
            {
                // Key not found. Create the key and write the default value
                // Now add the value       

                if (_defaultValue.GetType() == typeof(String))
                {
                    RegistryUtils.WriteString(registryHive, keyPath, valueName, defaultValue.ToString());
                }
                else
                {
                    // Any accepted non-string T is stored as a 32-bit integer through
                    // Convert.ToInt32.
                    RegistryUtils.WriteInt32(registryHive, keyPath, valueName, Convert.ToInt32(defaultValue));
                }
            }

        }

        /// <summary>
        /// Releases the unmanaged registry key resources. Registry events
        /// will no longer be monitored.
        /// </summary>
        /// <remarks>
        /// Since infrequently monitored unmanaged resources like this really do have to operate
        /// deterministically, we are supposed to derive from IDispose, not clean resources in the
        /// finalizer.
        /// </remarks>
        public void Dispose()
        {
            // Stop runs before _disposed is set, because Stop throws once the instance is marked
            // disposed.
            Stop(); // Stop monitoring thread
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        public bool IsMonitoring
        {
            // The worker clears _thread as it exits, so this stays true until the thread has
            // actually finished.
            get { return _thread != null; }
        }

        /// <summary>
        /// Pausing silences both RegistryKeyChangedEvent and ErrorEvent; monitoring and logging
        /// continue.
        /// </summary>
        public bool PauseNotifications
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(null, "This instance is already disposed");

                return _pausedNotifying;
            }
            set
            {
                if (_disposed)
                    throw new ObjectDisposedException(null, "This instance is already disposed");

                _pausedNotifying = value;
            }
        }

        /// <summary>
        /// Begins monitoring the registry key for changes. Returns false if key is not present
        /// </summary>

        public bool Start()
        {
            FollowerLog.Log("RegistryMonitor::Start()",
                Severity.INFORMATION, RegistryUtils.GetKeyAndValueNameAsString(_registryHive,_registryKey, _registryValueName,this._defaultValue.GetType()));

            if (_disposed)
                throw new ObjectDisposedException(null, "This instance is already disposed");

            // Returns false without starting a thread when the key is absent.
            if (!RegistryUtils.KeyExists(_registryHive,_registryKey))
            {  // No key present in registry
                return false;
            }

            lock (_threadLock)
            {
                // The check under _threadLock keeps repeated Start calls from creating a second
                // worker.
                if (false == IsMonitoring)
                {
                    // Cleared before the new thread starts so a signal left by an earlier Stop
                    // does not end it at once.
                    _eventTerminate.Reset();
                    _thread = new Thread(new ThreadStart(this.MonitorThread));
                    // A background thread does not keep the process alive at exit.
                    _thread.IsBackground = true;
                    _thread.Start();
                }
            }
            return true;
        }


        /// <summary>
        /// Stops the monitoring thread.
        /// </summary>

        public void Stop()
        {
            FollowerLog.Log("RegistryMonitor::Stop()",
                Severity.INFORMATION, RegistryUtils.GetKeyAndValueNameAsString(_registryHive, _registryKey, _registryValueName, this._defaultValue.GetType()));
            
            if (_disposed)
                throw new ObjectDisposedException(null, "This instance is already disposed");

            // Stop also lifts any pause, so a later Start delivers events again.
            this._pausedNotifying = false;

            lock (_threadLock)
            {
                Thread waitForThread = _thread;
                if (waitForThread != null)
                {
                    _eventTerminate.Set();
                    // Join blocks until the worker leaves ThreadLoop. Handlers run on that worker,
                    // so calling Stop or Dispose from a handler would wait on its own thread.
                    waitForThread.Join();
                }
            }
        }


        /// <summary>
        /// Entry point for worker thread. Thread stops naturally when
        /// _eventTerminate is signalled.
        /// </summary>
        private void MonitorThread()
        {
            // Any failure, including open or registration errors, ends monitoring and is reported
            // through OnError.
            try
            {
                ThreadLoop();
            }
            catch (Exception e)
            {
                OnError(e);
            }

            // Clearing _thread lets IsMonitoring turn false and a later Start create a new worker.
            _thread = null;
        }

        private void ThreadLoop()
        {
            IntPtr hMonitorKey = IntPtr.Zero;
            // A failed open throws before the try, so there is no handle for the finally to close.
            int result = RegistryUtils.OpenKeyForNotification(this._registryHive, this._registryKey, ref hMonitorKey);
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }

            // Get the current value - Save it in the 
            T currentValue = _defaultValue;
            // The value read at start is the baseline that the first change is compared against.
            Boolean currentValuePresent = RegistryUtils.Read<T>(this._registryHive, this._registryKey, this._registryValueName, ref currentValue);

            try
            {
                // To wait on multiple asynchronous events, it is easiest to use the WaitAny/WaitAll methods.
                // These methods are built around the WaitHandle object. WaitHandle was normally created to be
                // the base class for .Mutex, .Event, and .Semaphore. We are going to gimmick hack it by 
                // stuffing .SafeWaitHandle with our own native unmanaged RegNotifyChangeKeyValue event.   
                // I'll bet Microsoft was pretty surprised when they discovered that the WaitHandle class allows
                // const setting of .SafeWaitHandle and gives access to the property :-)

                // So we start by gimmicking RegNotifyChangeKeyValue to signal the first event.
                // Then in our loop, we wait for RegNotifyChangeKeyValue or the _eventTerminate.

                AutoResetEvent waitStuffedHandle = new AutoResetEvent(false);
                // Index order matters: WaitAny returns the lowest signalled index, so a pending
                // key notification (0) is handled before termination (1), and the loop test then
                // sees the terminate signal.
                WaitHandle[] methodWaitHandles = { waitStuffedHandle, _eventTerminate };

                // A zero timeout only polls the terminate event and never blocks.
                while (this._eventTerminate.WaitOne(0, true) == false)
                {
                    // -------------------------------------------------------------
                    //  Set up a wait for next notification on the key

                    result = RegistryUtils.RegisterForKeyNotification(hMonitorKey, waitStuffedHandle.SafeWaitHandle);

                    if (result != 0)
                    {
                        throw new System.ComponentModel.Win32Exception(result); // Something bad Hapenned
                    }
    
                    // ---------------------------------------------------------------------
                    //  Wait on two possible events - Event Termination or Event notification

                    int n = WaitHandle.WaitAny(methodWaitHandles);

                    // The AutoResetEvent resets itself when WaitAny returns 0, ready for the next
                    // registration.
                    if (n == 0)
                    {
                        //RegistryMonitor Notification
                        T valueAfter = _defaultValue;
                        Boolean valueAfterPresent = RegistryUtils.Read<T>(this._registryHive, this._registryKey, this._registryValueName, ref valueAfter);


                        // Check for EventType

                        EventType eventType = this.GetEventType(currentValuePresent, valueAfterPresent);


                        // Fire off following events if the VALUE has changed

                        if (currentValuePresent != valueAfterPresent
                            || EqualityComparer<T>.Default.Equals(currentValue, valueAfter) == false)
                        {
                             // Reached only when presence changed or the value differs by
                             // EqualityComparer<T>.Default; notifications that leave this value as
                             // it was fire nothing.
                             RegistryValueEventArgs args = new RegistryValueEventArgs(eventType, currentValue, valueAfter);
                            OnRegistryKeyChanged(args);


                            // The baseline moves only after an event fires, so valueBefore is
                            // always the value from the last reported change or the start.
                            currentValuePresent = valueAfterPresent;
                            currentValue = valueAfter;
                        }
                                                                                
                    }

                    // Fall thru and continue monitoring
                }
            }
            finally
            {
                // Runs on both normal termination and exceptions from registration or handlers.
                if (hMonitorKey != IntPtr.Zero)
                {
                    RegistryUtils.CloseKey(hMonitorKey);
                }
            }

        }


        /// <summary>
        /// Classifies the event as one of three types.
        /// </summary>
        private EventType GetEventType(Boolean before, Boolean after)
        {
            // Presence before and after: both gives ValueModified, only before gives ValueDeleted,
            // only after gives ValueAdded, neither gives NoChange.
            if (before && after)
                return EventType.ValueModified;

            if (before && !after)
                return EventType.ValueDeleted;

            if (!before && after)
                return EventType.ValueAdded;

            return EventType.NoChange;
        }
    }
}
