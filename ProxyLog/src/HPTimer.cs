/*
 * Measures elapsed time in seconds with the Windows performance counter. The constructor reads the
 * counter frequency, Start and Stop record counter readings, and Duration divides the tick
 * difference by the frequency.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;

namespace ProxyLog
{
    public class HPTimer
    {
        private long startTime;
        private long stopTime;
        private long freq;
        private bool mblnIsStarted;
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        public HPTimer()
        {
            startTime = 0;
            stopTime = 0;
            // freq holds ticks per second; if the query fails, construction throws Win32Exception.
            if (QueryPerformanceFrequency(out freq) == false)
                throw new Win32Exception();
        }

        public void Start()
        {
            // Gives up the rest of the current time slice before the start reading is taken.
            Thread.Sleep(0);
            mblnIsStarted = true;
            QueryPerformanceCounter(out startTime);
        }

        public void Stop()
        {
            QueryPerformanceCounter(out stopTime);
            mblnIsStarted = false;
        }

        private long RawTime
        {
            get
            {
                long value = 0;
                QueryPerformanceCounter(out value);
                return value;
            }
        }

        public double Duration
        {
            get {
                // While the timer runs, the live counter is used in place of stopTime. For
                // example, 25,000,000 ticks at a frequency of 10,000,000 gives 2.5 seconds; before
                // any Start both readings are 0, so the result is 0.
                if (mblnIsStarted)
                    return (double)(RawTime - startTime) / freq;
                else
                    return (double)(stopTime - startTime) / freq;
            }
        }
        public bool IsStarted
        {
            get
            {
                return mblnIsStarted;
            }
        }
    }
}
