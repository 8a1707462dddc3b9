/*
 * Wraps the static Logger in EvveVex.Executive.RuntimeSupport with per-object methods at info,
 * warning, trace, error, debug and diagnostic levels. A subclass or owner first calls one of the
 * InitLogging overloads to store a source; until then each Log method does nothing. Each call
 * builds its source list through GetAllSources. That list starts from Sources, which is MainSource
 * followed by any OtherSources a subclass supplies, and the caller's extra sources come after it.
 * Callers can set priority, visibility and stack depth per call; otherwise the default fields fill
 * them in.
 */
using EvveVex.Executive;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Derives from DisposableObject, but its Cleanup override below is empty, so disposal releases
    /// nothing defined in this class.
    /// </summary>
    public class LoggingWrapper : DisposableObject
    {
        /// <summary>
        /// Frame offset handed to Logger for the one wrapper method that sits between the caller
        /// and Logger; overloads taking stackFrameLevel add their argument to it.
        /// </summary>
        private const int ADDITIONAL_STACK_FRAME = 1;


        /// <summary>
        /// Set only by Init. While null, MainSource returns null and each Log method skips its
        /// Logger call, so logging stays off until an InitLogging overload runs.
        /// </summary>
        private LogSource mLoggingSource;
        /// <summary>
        /// Object whose Id and caption replace the stored id and caption when MainSource is read.
        /// It comes from the constructor or, if that was null, from Init when this instance
        /// implements IIdentifiableBase.
        /// </summary>
        private EvveVex.Executive.Base.Interfaces.IIdentifiableBase mIdentifiableObject;

        /// <summary>
        /// Never assigned in this class, so it keeps the enum's default value; overloads without a
        /// visibility argument pass it.
        /// </summary>
        private LogVisibility defaultVisibility;
        /// <summary>
        /// Priority passed by overloads that have no highPriority argument.
        /// </summary>
        private bool defaultHighPriority = false;

        /// <summary>
        /// Built fresh on each read, so caption changes or disposal of the identifiable object show
        /// up in later log entries without calling Init again.
        /// </summary>
        public LogSource MainSource
        {
            get
            {
                // Before Init there is no source type to copy, so null is returned even when an
                // identifiable object is present.
                if (mLoggingSource == null)
                    return null;

                if (mIdentifiableObject != null)
                {
                    // Objects that don't implement IDisposableEx count as alive. A disposable one
                    // that reports IsAlive false falls through to the stored source, so its Id and
                    // caption are not used.
                    if (!(mIdentifiableObject is EvveVex.Executive.Base.Interfaces.IDisposableEx) || ((EvveVex.Executive.Base.Interfaces.IDisposableEx)(mIdentifiableObject)).IsAlive)
                    {
                        // A null caption becomes empty. Remove(119) keeps the first 119
                        // characters: a 150-character caption ends up 119 long, while one of
                        // exactly 120 characters stays whole because the test is greater than 120.
                        string caption = mIdentifiableObject.ExtendedCaption ?? string.Empty;
                        if (caption.Length > 120)
                            caption = caption.Remove(119);

                        // Only the source type is taken from the stored source; the stored id and
                        // caption are ignored in this branch and the object's values are used
                        // instead.
                        return new LogSource(mIdentifiableObject.Id, mLoggingSource.SourceType, caption);
                    }
                }

                // Fallback when there is no identifiable object or it is no longer alive: the id
                // and caption given to InitLogging.
                return mLoggingSource;
            }
        }
        /// <summary>
        /// Subclasses override this to append sources after MainSource; null or an empty array
        /// means MainSource stands alone.
        /// </summary>
        protected virtual LogSource[] OtherSources
        {
            get
            {
                return null;
            }
        }
        public LogSource[] Sources
        {
            get
            {
                LogSource[] sources;
                // The OtherSources getter is read up to four times here, so an override should
                // return an array of the same length on each read or the copy below can fail.
                if (OtherSources != null && OtherSources.Length > 0)
                {
                    // One extra slot is reserved at index 0 for MainSource. Example: two other
                    // sources give a three-element array with MainSource at 0 and the others at 1
                    // and 2.
                    sources = new LogSource[OtherSources.Length + 1];
                    OtherSources.CopyTo(sources, 1);
                    sources[0] = MainSource;
                }
                else
                    sources = new LogSource[] { MainSource };

                return sources;
            }
        }

        /// <summary>
        /// Starts with no identifiable object; Init may later fill it with this instance.
        /// </summary>
        public LoggingWrapper()
            : this(null)
        {
        }
        /// <summary>
        /// A null argument has the same effect as the parameterless constructor.
        /// </summary>
        public LoggingWrapper(EvveVex.Executive.Base.Interfaces.IIdentifiableBase identifiableObject)
        {
            mIdentifiableObject = identifiableObject;
        }

        /// <summary>
        /// Each InitLogging overload only forwards to Init, passing an empty string for the omitted
        /// id or caption. Calling any of them again replaces the stored source.
        /// </summary>
        public void InitLogging(LogSourceType sourceType, string sourceCaption)
        {
            Init(string.Empty, sourceType, sourceCaption);
        }
        public void InitLogging(string sourceId, LogSourceType sourceType)
        {
            Init(sourceId, sourceType, string.Empty);
        }
        public void InitLogging(string sourceId, LogSourceType sourceType, string sourceCaption)
        {
            Init(sourceId, sourceType, sourceCaption);
        }
        private void Init(string sourceId, LogSourceType sourceType, string sourceCaption)
        {
            // Only fills a missing object, so one passed to the constructor takes precedence. A
            // subclass that implements IIdentifiableBase thereby gets its own Id and caption in
            // MainSource.
            if (mIdentifiableObject == null)
                mIdentifiableObject = this as EvveVex.Executive.Base.Interfaces.IIdentifiableBase;
            // Null id and caption become empty strings. Assigning this field is what lets every
            // Log method reach Logger.
            mLoggingSource = new LogSource(sourceId ?? string.Empty, sourceType, sourceCaption ?? string.Empty);
        }

        /// <summary>
        /// Nothing held by this class needs releasing; the stored source and identifiable object
        /// are left as they are.
        /// </summary>
        protected override void Cleanup()
        {
        }


        /// <summary>
        /// Returns the constant false, so each LogDebug overload returns before its Logger call.
        /// </summary>
        private static bool DebugCode
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// NoInlining keeps each Log method as a separate stack frame, which is what
        /// ADDITIONAL_STACK_FRAME counts. Exception-only overloads pass an empty message prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(null), string.Empty, e);
        }

        /// <summary>
        /// The prefix and exception go to Logger unchanged; no visibility or priority is passed in
        /// the exception overloads.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(null), messagePrefix, e);
        }

        /// <summary>
        /// The single source is wrapped in a one-element array, so even a null argument has length
        /// 1 and GetAllSources appends it after Sources.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(LogSource additionalSource, string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(new LogSource[] { additionalSource }), messagePrefix, e);
        }

        /// <summary>
        /// A null or empty array makes GetAllSources return Sources alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(LogSource[] additionalSources, string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), messagePrefix, e);
        }

        /// <summary>
        /// Format overloads pass message and args to Logger unchanged. defaultVisibility and
        /// defaultHighPriority fill in whatever the overload omits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        /// <summary>
        /// Overrides only the priority; visibility stays at its default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(bool highPriority, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, highPriority, message, args);
        }
        /// <summary>
        /// Overrides only the visibility; priority stays at defaultHighPriority.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, highPriority, message, args);
        }
        /// <summary>
        /// stackFrameLevel is added to the fixed offset. Example: a helper calling this with 1
        /// makes Logger receive 2, one more frame for the helper itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(int stackFrameLevel, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        /// <summary>
        /// Full control except for frame depth, which stays at the fixed offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }
        /// <summary>
        /// Most general info overload; every other info format overload is a subset of these
        /// arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogInfo(int stackFrameLevel, LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogInfo(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }


        /// <summary>
        /// Warning overloads match the LogInfo set one for one and differ only in calling
        /// Logger.LogWarning.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(null), string.Empty, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(null), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(LogSource additionalSource, string messagePrefix, Exception e)
        {
            // As in the info variant, a single additional source becomes a one-element array, even
            // when it is null.
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(new LogSource[] { additionalSource }), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(LogSource[] additionalSources, string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(bool highPriority, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, highPriority, message, args);
        }
        /// <summary>
        /// Frame level adds to ADDITIONAL_STACK_FRAME exactly as in LogInfo.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(int stackFrameLevel, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(int stackFrameLevel, LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogWarning(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }


        /// <summary>
        /// Trace overloads match the LogInfo set one for one and differ only in calling
        /// Logger.LogTrace.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), string.Empty, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(LogSource additionalSource, string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(new LogSource[] { additionalSource }), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(LogSource[] additionalSources, string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(bool highPriority, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, highPriority, message, args);
        }
        /// <summary>
        /// Frame level adds to ADDITIONAL_STACK_FRAME exactly as in LogInfo.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(int stackFrameLevel, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogTrace(int stackFrameLevel, LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }


        /// <summary>
        /// Error overloads match the LogInfo set one for one and differ only in calling
        /// Logger.LogError.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(null), string.Empty, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(null), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(LogSource additionalSource, string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(new LogSource[] { additionalSource }), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(LogSource[] additionalSources, string messagePrefix, Exception e)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(bool highPriority, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, highPriority, message, args);
        }
        /// <summary>
        /// Frame level adds to ADDITIONAL_STACK_FRAME exactly as in LogInfo.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(int stackFrameLevel, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogError(int stackFrameLevel, LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogError(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }




        /// <summary>
        /// Debug overloads match the others but forward to Logger.LogTrace rather than a separate
        /// level. They do so only after the DebugCode check, which returns false, so they stop
        /// there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(Exception e)
        {
            // This check comes before the source check, so a LogDebug call does no work even after
            // Init.
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), string.Empty, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(string messagePrefix, Exception e)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(LogSource additionalSource, string messagePrefix, Exception e)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(new LogSource[] { additionalSource }), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(LogSource[] additionalSources, string messagePrefix, Exception e)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), messagePrefix, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(string message, params object[] args)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(bool highPriority, string message, params object[] args)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(LogVisibility visibility, string message, params object[] args)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, highPriority, message, args);
        }
        /// <summary>
        /// If DebugCode returned true, the frame level would add to the offset the same way as in
        /// the other levels.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(int stackFrameLevel, string message, params object[] args)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(int stackFrameLevel, LogSource[] additionalSources, bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (!DebugCode)
                return;

            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogTrace(ADDITIONAL_STACK_FRAME + stackFrameLevel, GetAllSources(additionalSources), visibility, highPriority, message, args);
        }


        /// <summary>
        /// Only three diagnostic overloads exist; none take an exception, extra sources, a frame
        /// level or a visibility without a priority.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDiagnostic(string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogDiagnostic(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, defaultHighPriority, message, args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDiagnostic(bool highPriority, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogDiagnostic(ADDITIONAL_STACK_FRAME, GetAllSources(null), defaultVisibility, highPriority, message, args);
        }
        /// <summary>
        /// The only diagnostic overload that sets visibility.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDiagnostic(bool highPriority, LogVisibility visibility, string message, params object[] args)
        {
            if (mLoggingSource != null)
                EvveVex.Executive.RuntimeSupport.Logger.LogDiagnostic(ADDITIONAL_STACK_FRAME, GetAllSources(null), visibility, highPriority, message, args);
        }



        /// <summary>
        /// Joins Sources with the caller's extras, Sources first. Null or empty extras return
        /// Sources directly, which is already a new array on each read.
        /// </summary>
        private LogSource[] GetAllSources(LogSource[] additionalSources)
        {
            if (additionalSources == null || additionalSources.Length == 0)
                return Sources;

            // Sources is read three times here, and each read rebuilds MainSource and rereads
            // OtherSources. Example: Sources of length 1 and two extras give three entries, with
            // the extras at indexes 1 and 2.
            LogSource[] allSources = new LogSource[additionalSources.Length + Sources.Length];
            Sources.CopyTo(allSources, 0);
            additionalSources.CopyTo(allSources, Sources.Length);

            return allSources;
        }
    }
}
