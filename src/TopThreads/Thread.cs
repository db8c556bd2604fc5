using System;
using System.Diagnostics;
using System.Data.Odbc;

namespace TopThreads
{
    /// <summary>
    /// One thread of one process, with its CPU time at the last sample and the Oracle session
    /// that runs on it, if any.
    /// </summary>
    class Thread
    {
        public string ProcessName = "";
        public int ProcessId;
        public int ThreadId;
        public string ThreadState = "";
        public double ThreadCPU = 0;
        public double ThreadCPUDiff = 0;

        public string OSUserName = "";
        public string OraUserName = "";
        public string Program = "";
        public string SID = "";
        public string SerialNr = "";

        public void Set(Process p, ProcessThread t)
        {
            ProcessName = p.ProcessName;
            ProcessId = p.Id;
            ThreadId = t.Id;
            ThreadState = t.ThreadState.ToString();

            // A thread that ended after the process list was read has no CPU time left to read;
            // it is marked like the other ended threads.
            double cpu;
            try
            {
                cpu = t.TotalProcessorTime.TotalSeconds;
            }
            catch (InvalidOperationException)
            {
                ThreadState = "!REMOVED!";
                return;
            }

            // A new entry starts from 0, so its first difference is the whole CPU time.
            ThreadCPUDiff = cpu - ThreadCPU;
            ThreadCPU = cpu;
        }

        /// <summary>
        /// Reads the session whose Oracle server process runs on this thread (v$process.spid is
        /// the OS thread id). Does nothing without a connection.
        /// </summary>
        public void SetOraData(OdbcConnection con)
        {
            if (con == null)
                return;

            OSUserName = OraUserName = Program = SID = SerialNr = "";

            using (OdbcCommand cmd = new OdbcCommand("select s.osuser, s.username, s.program, s.sid, s.\"SERIAL#\" from v$session s, v$process p where s.paddr = p.addr and p.spid = ?", con))
            {
                cmd.Parameters.AddWithValue("spid", ThreadId.ToString());
                using (OdbcDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        OSUserName = r[0].ToString();
                        OraUserName = r[1].ToString();
                        Program = r[2].ToString();
                        SID = r[3].ToString();
                        SerialNr = r[4].ToString();
                    }
                }
            }
        }
    }
}
