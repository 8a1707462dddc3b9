using System;
using System.Threading;

using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Class that helps absorb calls invoked too many times by throttling.
    /// </summary>
    public class CallAbsorber
        : IDisposable
    {
        /// <summary>
        /// Default ceiling in milliseconds for the throttling delay.
        /// </summary>
        private const int DEFAULT_MAX_DELAY = 5000;
        private readonly Action mAction;
        private readonly int mMaxDelay;

        private readonly SmartLock mLock = new SmartLock();
        private Timer mTimer;
        private int mCurrentDelay;
        private DateTime mLastCompleted = DateTime.MinValue;

        private volatile bool mRequested;
        private volatile bool mActive;

        /// <summary>
        /// Initializes a new instance of the <see cref="CallAbsorber"/> class.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="maxDelay">The maximum delay.</param>
        public CallAbsorber(Action action, int maxDelay = DEFAULT_MAX_DELAY)
        {
            mAction = action;
            mCurrentDelay = 0;
            mMaxDelay = maxDelay;
            // The timer is created disarmed; only Invoke or a finished run arms it, and it is
            // always one-shot (period Infinite).
            mTimer = new Timer(RunAction, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Gets or sets the delay.
        /// </summary>
        /// <value>
        /// The delay.
        /// </value>
        /// <remarks>
        /// Ranges between 0 and the max delay. Max delay is set in the constructor.
        /// </remarks>
        private int Delay
        {
            get { return mCurrentDelay; }
            set
            {
                // Clamps every computed delay into the range 0 to mMaxDelay, so CalculateDelay may
                // return any value, including a negative one.
                if (value < 0)
                    value = 0;
                else if (value > mMaxDelay)
                    value = mMaxDelay;

                mCurrentDelay = value;
            }
        }

        /// <summary>
        /// Timer callback. A request that Cancel cleared before the timer fired results in no
        /// action and makes the absorber idle again.
        /// </summary>
        private void RunAction(object state)
        {
            try
            {
                using (mLock.Lock)
                {
                    if (!mRequested)
                    {
                        mActive = false;
                        return;
                    }
                    // The request is consumed before the action runs, so an Invoke that arrives
                    // during the action sets mRequested again and schedules one more run
                    // afterwards.
                    mRequested = false;
                }
                // Runs outside the lock so Invoke and Cancel never wait behind a slow action;
                // exceptions from the action are swallowed.
                mAction.Invoke();
            }
            catch (Exception)
            {
                // Eat it
            }
            finally
            {
                using (mLock.Lock)
                {
                    mLastCompleted = DateTime.UtcNow;
                    // The null test covers Dispose having run during the action; in that case the
                    // absorber goes idle instead of touching a disposed timer.
                    if (mRequested && mTimer != null)
                        mTimer.Change(Delay, Timeout.Infinite);
                    else
                        mActive = false;
                }
            }
        }

        /// <summary>
        /// True only before the first run has finished and while none is pending, so the very first
        /// Invoke runs with no delay.
        /// </summary>
        private bool HasNeverBeenInvoked()
        {
            return mLastCompleted == DateTime.MinValue && !mActive;
        }

        private int CalculateDelay()
        {
            if (HasNeverBeenInvoked())
                return 0;
            var sinceComplete = GetTimeSinceLastActionCompletion();
            // The delay grows when calls arrive close together and shrinks the longer it has been
            // idle. Example with mMaxDelay 5000: the divisor is 25, so a call 1000 ms after the
            // last run adds (5000-1000)/25 = 160 and subtracts 1000/3 = 333, a net change of -173
            // ms. Below 200 ms the divisor is held at 1.
            var delayIncrement = (mMaxDelay - sinceComplete) / Math.Max(mMaxDelay / 200, 1);
            return Delay + delayIncrement - (sinceComplete / 3);
        }

        private int GetTimeSinceLastActionCompletion()
        {
            // While a run is active or pending, the elapsed time counts as 0, so repeated calls
            // keep pushing the delay upward.
            return mActive ? 0 : (int)(DateTime.UtcNow - mLastCompleted).TotalMilliseconds;
        }

        /// <summary>
        /// Requests the action to be performed. The action will be invoked if it 
        /// was not invoked before, or set to pending to be invoked if the action
        /// was called on rapid succession.
        /// </summary>
        public void Invoke()
        {
            using (mLock.Lock)
            {
                // After Dispose, requests are ignored silently.
                if (mTimer == null)
                    return;
                // The delay is recalculated even for an absorbed call, so each rapid call
                // lengthens the wait for the next run.
                Delay = CalculateDelay();
                if (mRequested)
                    return;
                mRequested = true;
                // A run is already scheduled or executing; the finally block in RunAction
                // reschedules when it sees mRequested.
                if (mActive)
                    return;
                mActive = true;
                mTimer.Change(Delay, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Cancels the action if in the middle of throttling waiting for the next opportunity
        /// to run the action unless the action is currently executing
        /// </summary>
        public void Cancel()
        {
            using (mLock.Lock)
            {
                // Only clears a pending request; an action already running is not stopped. The
                // timer stays armed, so RunAction finds no request and makes the absorber idle
                // again (a disarmed timer would leave mActive set and no action would run again).
                mRequested = false;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            using (mLock.Lock)
            {
                // Setting the timer to null under the lock is what Invoke and RunAction test,
                // which makes Dispose idempotent.
                if (mTimer != null)
                    mTimer.Dispose();
                mTimer = null;
            }
        }
    }
}
