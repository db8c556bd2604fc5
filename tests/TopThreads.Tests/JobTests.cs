/*
 * Runs the built program as a child process with different options and checks its tab-separated
 * output: one header line, then one row per thread. Start launches a process with redirected
 * streams, Run collects the program's non-empty output lines, Row finds the row of a given process
 * by its PId column, and Kill stops a process and waits for it. Each test gets a fresh sleep
 * process from the field initialiser, which Dispose kills, so its single thread gives a known row.
 * Tests run one at a time because they all read the same process list.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TopThreads.Tests
{
    /// <summary>
    /// What a user does with the program, run as "dotnet TopThreads.dll ...".
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The program is loaded from the test output folder, so it has to be copied there with the
        /// tests.
        /// </summary>
        static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "TopThreads.dll");
        /// <summary>
        /// A sleep process has one thread whose id equals the process id, so its row can be
        /// predicted, and it outlasts any test.
        /// </summary>
        readonly Process sleep = Start("sleep", "600");

        public void Dispose() => Kill(sleep);

        internal static Process Start(string file, params string[] args)
        {
            // Input is redirected so tests can type keys, and output so they can read what was
            // printed.
            var psi = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // ArgumentList passes each argument as is, so an argument with spaces, such as the
            // script command line, stays one argument.
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            return Process.Start(psi);
        }

        internal static void Kill(Process p)
        {
            p.Kill();
            // Waiting ensures the process is gone before the next sample is taken.
            p.WaitForExit();
        }

        static string[] Run(params string[] args)
        {
            using Process p = Start("dotnet", new[] { Dll }.Concat(args).ToArray());
            // Reading to the end before waiting keeps a full output pipe from blocking the child
            // while the test waits for it.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Empty lines are dropped, so lines[0] is the header unless the program prints
            // something before it, as it does with a connect string.
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Splits each line on tabs and trims the padding; a row matches when it has more than two
        /// fields and field 1, the PId, equals the process id. Gives null when nothing matches, and
        /// throws if the process has more than one thread row.
        /// </summary>
        internal static string[] Row(string[] lines, Process p) =>
            lines.Select(l => l.Split('\t').Select(f => f.Trim()).ToArray()).SingleOrDefault(f => f.Length > 2 && f[1] == p.Id.ToString());

        [Fact]
        public void ListsEveryThreadOnce()
        {
            string[] lines = Run();
            // Fields are padded, so they are trimmed and joined with spaces before the header is
            // compared.
            Assert.Equal("Process PId TId State CPU CPUDiff OSUser ORAUser Program SID Serial#",
                string.Join(" ", lines[0].Split('\t').Select(f => f.Trim())));
            // The first sample of an idle sleep shows total CPU 0 and a difference of 0.00;
            // without a connection the five session columns stay empty.
            Assert.Equal(new[] { "sleep", sleep.Id.ToString(), sleep.Id.ToString(), "Wait", "0", "0.00", "", "", "", "", "" }, Row(lines, sleep));
            // The test host has several threads, so Contains is used here instead of Row.
            Assert.Contains(lines, l => l.Split('\t')[1] == Environment.ProcessId.ToString());
        }

        [Fact]
        public void FiltersOnProcessNameAndState()
        {
            // -p filters on process name and -s on thread state.
            string[] lines = Run("-p", "sleep", "-s", "Wait");
            Assert.NotNull(Row(lines, sleep));
            Assert.All(lines.Skip(1), l => Assert.StartsWith("sleep\t", l.Trim()));
            // No sleep thread is running, so only the header is left.
            Assert.Single(Run("-p", "sleep", "-s", "Running"));
        }

        [Fact]
        public void LimitsTheLines()
        {
            // -l 3 keeps three thread rows plus the header.
            Assert.Equal(4, Run("-l", "3").Length);
        }

        [Fact]
        public void SortsByNameAndByThreadIdInsideEachProcess()
        {
            // Sort mode 3 has to list the process names already in OrderBy order.
            string[] names = Run("-x", "3").Skip(1).Select(l => l.Split('\t')[0].Trim()).ToArray();
            Assert.Equal(names.OrderBy(n => n).ToArray(), names);

            // Mode 4 is read from the PId and TId columns: each PId must be smaller than the one
            // before, or equal with a larger TId.
            int[][] ids = Run("-x", "4").Skip(1).Select(l => l.Split('\t').Skip(1).Take(2).Select(int.Parse).ToArray()).ToArray();
            for (int i = 1; i < ids.Length; i++)
                Assert.True(ids[i - 1][0] > ids[i][0] || ids[i - 1][0] == ids[i][0] && ids[i - 1][1] < ids[i][1]);
        }

        [Fact]
        public void TopModeRefreshesUntilQ()
        {
            // Console.KeyAvailable needs a terminal: script gives the program one.
            using Process top = Start("script", "-qec", $"dotnet {Dll} -t -r 1 -p sleep", "/dev/null");
            // After about two one-second refreshes, s is sent as a keypress; q then has to end top
            // mode.
            System.Threading.Thread.Sleep(2500);
            top.StandardInput.Write("s");
            top.StandardInput.Flush();
            System.Threading.Thread.Sleep(1500);
            top.StandardInput.Write("q");
            top.StandardInput.Flush();
            // Returns false if q did not end the program within 15 s.
            Assert.True(top.WaitForExit(15000));
            string output = top.StandardOutput.ReadToEnd();
            // Three or more header lines mean the screen was printed at least three times.
            Assert.True(output.Split("Serial#").Length > 3);
            Assert.Contains($"\t{sleep.Id}\t{sleep.Id}\t", output);
        }

        [Fact]
        public void ReadsThisMachineByName()
        {
            // Both the machine name and "." have to read the local process list.
            Assert.NotNull(Row(Run("-m", Environment.MachineName), sleep));
            Assert.NotNull(Row(Run("-m", "."), sleep));
        }

        [Fact]
        public void PrintsHelpAndOptionErrors()
        {
            Assert.Contains(Run("-h"), l => l.Contains("-x, --sort=VALUE"));
            // A missing value prints the parser's message and a hint line, and no header.
            Assert.Equal(new[] { "Missing required value for option '-l'.", "Try `greet --help' for more information." }, Run("-l"));
            Assert.Equal("Try `greet --help' for more information.", Run("-x", "abc")[1]);
        }

        [Fact]
        public void JoinsThreadsToTheirOracleSessions()
        {
            // An SQLite file opened through the SQLite3 ODBC driver holds the v$process and
            // v$session tables from oracle.sql, so the program's join can run on them.
            string db = Path.GetTempFileName();
            string connect = "Driver=SQLite3;Database=" + db;
            using Process other = Start("sleep", "600"), none = Start("sleep", "600");
            try
            {
                using (var con = new OdbcConnection(connect))
                {
                    con.Open();
                    void Exec(string sql, params object[] values)
                    {
                        var cmd = new OdbcCommand(sql, con);
                        foreach (object v in values)
                            cmd.Parameters.AddWithValue("v", v);
                        cmd.ExecuteNonQuery();
                    }
                    // The script is split on semicolons, with blank pieces skipped, because each
                    // command runs one statement.
                    foreach (string sql in File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "oracle.sql")).Split(';').Where(s => s.Trim() != ""))
                        Exec(sql);
                    // sleep and other each get a process row whose spid is their PId, plus a
                    // session; none gets no rows, so its columns have to come out empty.
                    foreach (var (p, addr, sid) in new[] { (sleep, "A1", 17), (other, "B2", 42) })
                    {
                        Exec("insert into v$process values (?, ?)", addr, p.Id.ToString());
                        // For example, sid 17 gives serial 1700, ORA17, os17 and prog17.
                        Exec("insert into v$session values (?, ?, ?, ?, ?, ?)", sid, sid * 100, addr, "ORA" + sid, "os" + sid, "prog" + sid);
                    }
                }
                // -c gives the connect string, and the program prints a connect line before the
                // header.
                string[] lines = Run("-p", "sleep", "-c", connect);
                Assert.Equal("Oracle Connect...DONE", lines[0]);
                // Fields from index 6 on are OSUser, ORAUser, Program, SID and Serial#.
                Assert.Equal(new[] { "os17", "ORA17", "prog17", "17", "1700" }, Row(lines, sleep)[6..]);
                Assert.Equal(new[] { "os42", "ORA42", "prog42", "42", "4200" }, Row(lines, other)[6..]);
                Assert.Equal(new[] { "", "", "", "", "" }, Row(lines, none)[6..]);
            }
            finally
            {
                Kill(other);
                Kill(none);
                File.Delete(db);
            }
        }
    }
}
