/*
 * Samples disk-time and processor-utility counters and decides whether the machine is too busy to
 * start or keep playing previews. SetTimer(true) starts a one-shot timer that re-arms itself after
 * each tick and fills rolling sample windows, which GetAverages averages. With the timer off,
 * RessourcesAreBussy blocks and samples the counters itself. The timer state, the disk instance
 * and both windows are guarded by _lock, and a counter that could not be created makes the busy
 * check answer false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Timers;

namespace MediaTagger.Logic
{
    public static class PerformanceInfos
    {
        /// <summary>
        /// Created on the first SetTimer call with AutoReset off, so each next tick is armed from
        /// the finally block of the previous one instead of firing on a fixed schedule.
        /// </summary>
        private static System.Timers.Timer _refreshTimer;
        /// <summary>
        /// Milliseconds between samples, used as the timer interval and as the sleep in the
        /// blocking loop of RessourcesAreBussy.
        /// </summary>
        public static int LOOPS_SLEEP_MS = 250;

        public static int LOOPS_COUNT_HDD = 10;
        public static float MAX_PERCENT_HDD_USAGE { get; set; } = 80;
        /// <summary>
        /// Returns null instead of throwing when the counter is missing or unreadable, and the rest
        /// of the class treats a null counter as unavailable.
        /// </summary>
        static private PerformanceCounter TryCreateCounter(string category, string counter, string instance, bool readOnly)
        {
            try
            {
                return new PerformanceCounter(category, counter, instance, readOnly);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                AppLog.Warn($"Performance counter '{category}\\{counter}' is not available", ex);
                return null;
            }
        }

        public static PerformanceCounter HDDCounter { get; private set; } = TryCreateCounter("PhysicalDisk", "% Disk Time", "_Total", true);
        public static List<float> LastHddValues = new List<float>();

        /// <summary>
        /// CPU window size, and also the sample count of the blocking path, which sleeps 6 × 250
        /// ms, about 1.5 s.
        /// </summary>
        public static int LOOPS_COUNT_CPU = 6;
        public static float MAX_PERCENT_CPU_USAGE { get; set; } = 90;
        public static PerformanceCounter CPUCounter { get; private set; } = TryCreateCounter("Processor Information", "% Processor Utility", "_Total", true);
        public static List<float> LastCpuValues = new List<float>();

        public static object _lock = new object();
        public static bool TimerActive { get; private set; } = false;

        /// <summary>
        /// Turning on resets the interval and re-subscribes the handler by removing it before
        /// adding it, so repeated calls keep one subscription. Turning off clears TimerActive
        /// first, which also keeps a tick that is already running from re-arming.
        /// </summary>
        public static void SetTimer(bool on)
        {
            lock (_lock)
            {
                if (_refreshTimer == null)
                {
                    _refreshTimer = new System.Timers.Timer { AutoReset = false, Interval = FormMain.INTERVAL_FOR_GUI_DELAY_TIMERS };
                }
                TimerActive = on;
                if (on)
                {
                    _refreshTimer.Interval = LOOPS_SLEEP_MS;
                    _refreshTimer.Elapsed -= _refreshTimer_Elapsed;
                    _refreshTimer.Elapsed += _refreshTimer_Elapsed;
                    _refreshTimer.Start();
                }
                else
                {
                    _refreshTimer.Stop();
                    _refreshTimer.Elapsed -= _refreshTimer_Elapsed;
                }
            }
        }

        /// <summary>
        /// deviceLetter must not be null. "C:\" becomes "c:", and the first PhysicalDisk instance
        /// whose lowercase name contains it, such as "0 c:", is used. If nothing matches or the
        /// enumeration fails, the counter falls back to _Total.
        /// </summary>
        public static void SetHddDevice(string deviceLetter)
        {
            if (HDDCounter == null)
            {
                return;
            }
            deviceLetter = deviceLetter.TrimEnd('\\').ToLower();
            string instanceName = "_Total";
            try
            {
                string[] availableNames = new PerformanceCounterCategory("PhysicalDisk").GetInstanceNames();
                foreach (string name in availableNames)
                {
                    if (name.ToLower().IndexOf(deviceLetter) != -1)
                    {
                        instanceName = name;
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is UnauthorizedAccessException)
            {
                AppLog.Warn("The disk of the performance counter could not be determined, using all disks", ex);
            }
            // Swapping the instance and dropping old samples in one locked step keeps averages
            // from mixing two disks.
            lock (_lock)
            {
                HDDCounter.InstanceName = instanceName;
                LastHddValues.Clear();
            }
        }

        private static void _refreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                float hddValue;
                // The disk read is locked because SetHddDevice can change its instance name. This
                // class never reconfigures the CPU counter, so it is read outside the lock.
                lock (_lock)
                {
                    hddValue = HDDCounter?.NextValue() ?? 0f;
                }

                float cpuValue = CPUCounter?.NextValue() ?? 0f;

                lock (_lock)
                {
                    LastHddValues.Add(hddValue);
                    // Once a window exceeds its size the oldest sample goes, e.g. the 11th disk
                    // sample pushes out the first.
                    if (LastHddValues.Count > LOOPS_COUNT_HDD)
                    {
                        LastHddValues.RemoveAt(0);
                    }

                    LastCpuValues.Add(cpuValue);
                    if (LastCpuValues.Count > LOOPS_COUNT_CPU)
                    {
                        LastCpuValues.RemoveAt(0);
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                // Keep the last samples.
            }
            finally
            {
                // Re-arm whether or not the read failed, unless SetTimer(false) ran in the
                // meantime.
                if (TimerActive)
                {
                    _refreshTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Gives "-" and zero averages when there is no counter or no samples, so callers never hit
        /// Average on an empty list.
        /// </summary>
        public static (string hddDeviceInstanceName, float hddAverage, float cpuAverage) GetAverages()
        {
            lock (_lock)
            {
                return (
                    HDDCounter?.InstanceName ?? "-",
                    LastHddValues.Count > 0 ? LastHddValues.Average() : 0,
                    LastCpuValues.Count > 0 ? LastCpuValues.Average() : 0
                );
            }
        }
        public static event EventHandler<NoFreeRessourcesEventArgs> NoFreeRessourcesDetected;
        /// <summary>
        /// A reading is busy only when it is strictly above its limit. For example, disk 85 and CPU
        /// 40 return true, with HddBusy set and CpuBusy clear. The event is raised on the caller's
        /// thread with a null sender before the result is returned.
        /// </summary>
        public static bool RessourcesAreBussy()
        {
            float hddCounterValue = 0, cpuCounterValue = 0;
            if (HDDCounter == null || CPUCounter == null)
            {
                return false;
            }
            if (TimerActive)
            {
                var (_, hddAverage, cpuAverage) = GetAverages();
                hddCounterValue = hddAverage;
                cpuCounterValue = cpuAverage;
            }
            else
            {
                for (int i = LOOPS_COUNT_CPU; i > 0; i--)
                {
                    hddCounterValue += HDDCounter.NextValue();
                    cpuCounterValue += CPUCounter.NextValue();
                    System.Threading.Thread.Sleep(LOOPS_SLEEP_MS);
                }
                hddCounterValue /= LOOPS_COUNT_CPU;
                cpuCounterValue /= LOOPS_COUNT_CPU;
            }
            bool hddBusy = hddCounterValue > MAX_PERCENT_HDD_USAGE;
            bool cpuBusy = cpuCounterValue > MAX_PERCENT_CPU_USAGE;
            bool ret = cpuBusy || hddBusy;
            if (cpuBusy || hddBusy)
            {
                NoFreeRessourcesDetected?.Invoke(null, new NoFreeRessourcesEventArgs(hddBusy, cpuBusy));
            }
            return ret;
        }
    }
    public class NoFreeRessourcesEventArgs : EventArgs
    {
        public bool HddBusy { get; }
        public bool CpuBusy { get; }

        public NoFreeRessourcesEventArgs(bool retHddBusy, bool retCpuBusy)
        {
            HddBusy = retHddBusy;
            CpuBusy = retCpuBusy;
        }
    }
}
