/*
 * Holds one process-wide logger that this library writes to and that a host can replace with its
 * own implementation. The static constructor installs a default whose level checks all return
 * false and whose methods do nothing, so Current can be used before any setup and logging is
 * silent by default. Subclasses implement the level flags, the GetLogger factories and, for each
 * level, plain and formatted overloads with or without an exception. A host assigns Current, and
 * ResetToDefault restores the silent logger.
 */
using System;
namespace LordaTor.Dal.MSSQL.Ambient
{
    public abstract class LogProvider
    {
        /// <summary>
        /// Never null after type initialisation, because the static constructor fills it and the
        /// setter refuses null.
        /// </summary>
        private static LogProvider _current;

        static LogProvider()
        {
            // Runs before the first access to any static member, so a reader of Current never sees
            // null.
            LogProvider.ResetToDefault();
        }

        public static LogProvider Current 
        {
            get
            {
                return _current;
            }
            // A new instance affects every caller that reads Current afterwards; a caller that
            // stored an earlier instance keeps using that one.
            set
            {
                // Null is refused with ArgumentNullException; ResetToDefault is the way back to
                // silent logging.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _current = value;
            }
        }

        public static void ResetToDefault()
        {
            // Each call creates a fresh default instance and discards whatever provider was set.
            _current = new DefaultLogProvider();
        }

        /// <summary>
        /// Protected so that instances come only from subclasses.
        /// </summary>
        protected LogProvider() { }

        #region Abstract methods

        /// <summary>
        /// Level flags let a caller skip building a message when the level is off; the default
        /// answers false to all of them.
        /// </summary>
        public abstract bool IsTraceEnabled { get; }
        public abstract bool IsDebugEnabled { get; }
        public abstract bool IsErrorEnabled { get; }
        public abstract bool IsFatalEnabled { get; }
        public abstract bool IsInfoEnabled { get; }
        public abstract bool IsWarnEnabled { get; }
        
        /// <summary>
        /// Factories for a logger tied to no owner, to a type or to a name; an implementation may
        /// return a new instance or itself.
        /// </summary>
        public abstract LogProvider GetLogger();
        public abstract LogProvider GetLogger(Type type);
        public abstract LogProvider GetLogger(string name);

        /// <summary>
        /// Each level has the same six shapes: a message object, a message with an exception, and
        /// four format overloads that combine an optional IFormatProvider with an optional
        /// exception ahead of the format arguments.
        /// </summary>
        public abstract void Trace(object message);
        public abstract void Trace(object message, Exception exception);
        
        public abstract void TraceFormat(string format, params object[] args);
        public abstract void TraceFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void TraceFormat(IFormatProvider provider, string format, System.Exception exception, params object[] args);
        public abstract void TraceFormat(string format, System.Exception exception, params object[] args);
    
        public abstract void Debug(object message);
        public abstract void Debug(object message, System.Exception exception);
        
        public abstract void DebugFormat(string format, params object[] args);
        public abstract void DebugFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void DebugFormat(IFormatProvider provider, string format, System.Exception exception, params object[] args);
        public abstract void DebugFormat(string format, System.Exception exception, params object[] args);
        
        /// <summary>
        /// The Error shapes mirror Trace; the exception comes before the format arguments so that
        /// params can stay last.
        /// </summary>
        public abstract void Error(object message);
        public abstract void Error(object message, System.Exception exception);
        
        public abstract void ErrorFormat(string format, params object[] args);
        public abstract void ErrorFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void ErrorFormat(IFormatProvider provider, string format, System.Exception exception, params object[] args);
        public abstract void ErrorFormat(string format, System.Exception exception, params object[] args);
                
        public abstract void Fatal(object message);
        public abstract void Fatal(object message, System.Exception exception);
        
        public abstract void FatalFormat(string format, params object[] args);
        public abstract void FatalFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void FatalFormat(IFormatProvider provider, string format, System.Exception exception, params object[] args);
        public abstract void FatalFormat(string format, System.Exception exception, params object[] args);
        
        public abstract void Info(object message);
        public abstract void Info(object message, System.Exception exception);
        
        public abstract void InfoFormat(string format, params object[] args);
        public abstract void InfoFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void InfoFormat(IFormatProvider provider, string format, System.Exception exception, params object[] args);
        public abstract void InfoFormat(string format, System.Exception exception, params object[] args);
        
        public abstract void Warn(object message);
        public abstract void Warn(object message, System.Exception exception);
        
        public abstract void WarnFormat(string format, params object[] args);
        public abstract void WarnFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void WarnFormat(IFormatProvider provider, string format, System.Exception exception, params object[] args);
        public abstract void WarnFormat(string format, System.Exception exception, params object[] args);
        
        #endregion

        #region Nested classes

        /// <summary>
        /// Private nested default that reports every level as disabled and ignores every call, so
        /// nothing is written anywhere.
        /// </summary>
        class DefaultLogProvider : LogProvider
        {
            /// <summary>
            /// All six flags are false, so a caller that checks them before logging does no
            /// formatting work at all.
            /// </summary>
            public override bool IsTraceEnabled
            {
                get { return false; }
            }
            
            public override bool IsDebugEnabled
            {
                get { return false; }
            }
            
            public override bool IsErrorEnabled
            {
                get { return false; }
            }
            
            public override bool IsFatalEnabled
            {
                get { return false; }
            }
            
            public override bool IsInfoEnabled
            {
                get { return false; }
            }
            
            public override bool IsWarnEnabled
            {
                get { return false; }
            }
            
            /// <summary>
            /// Every GetLogger overload returns this same instance, whatever type or name is asked
            /// for, so every named logger is the same silent object.
            /// </summary>
            public override LogProvider GetLogger()
            {
                return this;
            }

            public override LogProvider GetLogger(Type type)
            {
                return this;
            }
            
            public override LogProvider GetLogger(string name)
            {
                return this;
            }
            
            /// <summary>
            /// The Trace overloads are empty, and the message and exception are discarded.
            /// </summary>
            public override void Trace(object message)
            { }
            
            public override void Trace(object message, Exception exception)
            { }
            
            /// <summary>
            /// The format overloads never call string.Format, so a format string that does not
            /// match its arguments raises no error while this provider is active.
            /// </summary>
            public override void TraceFormat(string format, params object[] args)
            { }
            
            public override void TraceFormat(IFormatProvider provider, string format, params object[] args)
            { }
            
            public override void TraceFormat(IFormatProvider provider, string format, Exception exception, params object[] args)
            { }
            
            public override void TraceFormat(string format, Exception exception, params object[] args)
            { }
            
            /// <summary>
            /// Debug calls are discarded the same way as Trace calls.
            /// </summary>
            public override void Debug(object message)
            { }
            
            public override void Debug(object message, Exception exception)
            { }
            
            public override void DebugFormat(string format, params object[] args)
            { }
            
            public override void DebugFormat(IFormatProvider provider, string format, params object[] args)
            { }
            
            public override void DebugFormat(IFormatProvider provider, string format, Exception exception, params object[] args)
            { }
            
            public override void DebugFormat(string format, Exception exception, params object[] args)
            { }
            
            /// <summary>
            /// Even Error and Fatal are dropped, so failures are recorded nowhere until a real
            /// provider is assigned to Current.
            /// </summary>
            public override void Error(object message)
            { }
            
            public override void Error(object message, Exception exception)
            { }

            public override void ErrorFormat(string format, params object[] args)
            { }
            
            public override void ErrorFormat(IFormatProvider provider, string format, params object[] args)
            { }
            
            public override void ErrorFormat(IFormatProvider provider, string format, Exception exception, params object[] args)
            { }
            
            public override void ErrorFormat(string format, Exception exception, params object[] args)
            { }
            
            public override void Fatal(object message)
            { }
            
            public override void Fatal(object message, Exception exception)
            { }
            
            public override void FatalFormat(string format, params object[] args)
            { }
            
            public override void FatalFormat(IFormatProvider provider, string format, params object[] args)
            { }
            
            public override void FatalFormat(IFormatProvider provider, string format, Exception exception, params object[] args)
            { }
            
            public override void FatalFormat(string format, Exception exception, params object[] args)
            { }
            
            /// <summary>
            /// The Info overloads are empty as well.
            /// </summary>
            public override void Info(object message)
            { }
            
            public override void Info(object message, Exception exception)
            { }
            
            public override void InfoFormat(string format, params object[] args)
            { }
            
            public override void InfoFormat(IFormatProvider provider, string format, params object[] args)
            { }
            
            public override void InfoFormat(IFormatProvider provider, string format, Exception exception, params object[] args)
            { }
            
            public override void InfoFormat(string format, Exception exception, params object[] args)
            { }
            
            /// <summary>
            /// The Warn overloads, the last level, are empty too; any abstract member added to
            /// LogProvider must also get a body here, or this nested class no longer compiles.
            /// </summary>
            public override void Warn(object message)
            { }
            
            public override void Warn(object message, Exception exception)
            { }
            
            public override void WarnFormat(string format, params object[] args)
            { }
            
            public override void WarnFormat(IFormatProvider provider, string format, params object[] args)
            { }
            
            public override void WarnFormat(IFormatProvider provider, string format, Exception exception, params object[] args)
            { }
            
            public override void WarnFormat(string format, Exception exception, params object[] args)
            { }
        }

        #endregion
    }
}
