/*
 * Drives ThreadList directly inside the test process: it samples with Get and captures what Print
 * writes to the console. The tests check how the sort mode wraps, how the two sort orders differ
 * across two samples, and how a thread from a killed process is shown once as removed and then
 * dropped. Processes are started and stopped with the JobTests helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TopThreads.Tests
{
    /// <summary>
    /// The rules of ThreadList that need more than one sample: sort modes, CPU differences and
    /// threads that end.
    /// </summary>
    public class RuleTests
    {
        static string[] Print(ThreadList tl)
        {
            // The console writer is swapped and then restored so Print's output lands in a string.
            // This relies on tests not running in parallel.
            TextWriter stdout = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            tl.Print();
            Console.SetOut(stdout);
            return w.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void SortModeWrapsAndFallsBackToTotalCpu()
        {
            // Sort stays within 1 to 4: going past 4 wraps to 1, and 0 falls back to 1.
            var tl = new ThreadList { Sort = 4 };
            tl.Sort++;
            Assert.Equal(1, tl.Sort);
            tl.Sort = 3;
            tl.Sort = 0;
            Assert.Equal(1, tl.Sort);
        }

        [Fact]
        public void SortsOnTotalCpuOrOnCpuSinceTheLastSample()
        {
            // early burns 1.5 s of CPU from the start; late sleeps 2 s, then burns until killed.
            Process early = JobTests.Start("perl", "-MTime::HiRes=time", "-e", "$t=time; 1 while time-$t<1.5; sleep 60");
            Process late = JobTests.Start("perl", "-MTime::HiRes=sleep", "-e", "sleep 2; 1 while 1");
            try
            {
                // Sort 1 orders by total CPU; the other list keeps its default, which orders by
                // CPU since the last sample.
                var total = new ThreadList { proc_filter = "perl", Sort = 1 };
                var recent = new ThreadList { proc_filter = "perl" };
                // At 1.8 s early has used its 1.5 s and late has just started; one second later
                // early is idle and late has been busy the whole time.
                System.Threading.Thread.Sleep(1800);
                total.Get();
                recent.Get();
                System.Threading.Thread.Sleep(1000);
                total.Get();
                recent.Get();

                string[] byTotal = Print(total), byRecent = Print(recent);
                Assert.True(Array.FindIndex(byTotal, l => l.Contains($"\t{early.Id}\t")) < Array.FindIndex(byTotal, l => l.Contains($"\t{late.Id}\t")));
                Assert.True(Array.FindIndex(byRecent, l => l.Contains($"\t{late.Id}\t")) < Array.FindIndex(byRecent, l => l.Contains($"\t{early.Id}\t")));
                Assert.Equal("0.00", JobTests.Row(byRecent, early)[5]);
                // The range around one second leaves room for scheduling.
                Assert.InRange(double.Parse(JobTests.Row(byRecent, late)[5]), 0.4, 1.1);
            }
            finally
            {
                JobTests.Kill(early);
                JobTests.Kill(late);
            }
        }

        [Fact]
        public void EndedThreadIsMarkedThenDropped()
        {
            Process sleep = JobTests.Start("sleep", "600");
            var tl = new ThreadList { proc_filter = "sleep" };
            tl.Get();
            Assert.Equal("Wait", JobTests.Row(Print(tl), sleep)[3]);
            JobTests.Kill(sleep);
            // The killed thread's CPU time can't be read, so this sample shows it as !REMOVED!,
            // and the next sample drops it.
            tl.Get();
            Assert.Equal("!REMOVED!", JobTests.Row(Print(tl), sleep)[3]);
            tl.Get();
            Assert.Null(JobTests.Row(Print(tl), sleep));
        }
    }
}
