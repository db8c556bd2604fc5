/*
 * Keeps a list of Thread entries across refreshes. Each Get pass finds the entry for every
 * matching process thread, on the local or a named machine, reuses or adds it, and fills it from
 * the ProcessThread and the ODBC connection. Get then sorts the list by the selected key. Print
 * writes a tab-separated table limited to the configured number of rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.Odbc;

namespace TopThreads
{
    class ThreadList
    {
        /// <summary>
        /// Kept across Get calls so entries are found again by process and thread id rather than
        /// rebuilt.
        /// </summary>
        private List<Thread> tlist;
        private OdbcConnection con;

        /// <summary>
        /// 0 means no limit in Print.
        /// </summary>
        public int lines = 0;

        public int Sort
        {
            get { return sort; }
            // Out-of-range values become 1; for example, 4 incremented to 5 stores 1.
            set { sort = (value<=4 && value>=1) ? value : 1; }
        }

        public string machine = "";
        public string proc_filter = "";
        public string state_filter = "";

        /// <summary>
        /// Defaults to CPU difference; assigned directly, so the setter's range check does not
        /// apply.
        /// </summary>
        private int sort = 2;

        public ThreadList()
        {
            tlist = new List<Thread>();
        }

        public void Get()
        {
            GetThreads();

            switch(sort)
            {
                case 1:
                    // Descending; the difference is scaled by 100 and then truncated to int, so
                    // differences smaller than 0.01 compare as equal.
                    tlist.Sort((a, b) => (int)((b.ThreadCPU - a.ThreadCPU) * 100));
                    break;
                case 2:
                    tlist.Sort((a, b) => (int)((b.ThreadCPUDiff - a.ThreadCPUDiff) * 100));
                    break;
                case 3:
                    tlist.Sort((a,b) => a.ProcessName.CompareTo(b.ProcessName));
                    break;
                case 4:
                    // Descending process id, and ascending thread id within the same process.
                    tlist.Sort((a, b) => a.ProcessId==b.ProcessId ? a.ThreadId-b.ThreadId : b.ProcessId-a.ProcessId);
                    break;
            }
        }

        public void Print()
        {
            Console.WriteLine("{0,20}\t{1}\t{2}\t{3,10}\t{4,8}\t{5,8}\t{6,20}\t{7,20}\t{8,20}\t{9}\t{10}", "Process", "PId", "TId", "State", "CPU", "CPUDiff", "OSUser", "ORAUser", "Program", "SID", "Serial#");
            // With lines at 10 and 50 entries, only the first 10 entries after sorting are
            // printed.
            for (int i=0;i<tlist.Count && (lines==0 || i<lines);i++)
            {
                Thread t = tlist[i];
                Console.WriteLine("{0,20}\t{1}\t{2}\t{3,10}\t{4,8:F0}\t{5,8:F2}\t{6,20}\t{7,20}\t{8,20}\t{9}\t{10}", t.ProcessName, t.ProcessId, t.ThreadId, t.ThreadState, t.ThreadCPU, t.ThreadCPUDiff, t.OSUserName, t.OraUserName, t.Program, t.SID, t.SerialNr);
            }
        }

        public void Connect(string dsn)
        {
            this.con = new OdbcConnection();
            con.ConnectionString = dsn;
            // If Open fails, the exception is not caught here and propagates to Main.
            con.Open();
        }

        public void Disconnect()
        {
            if (this.con != null)
            {
                this.con.Close();
            }
        }


        //get all threads
        private void GetThreads()
        {
            int index;

            // delete marked
            for (index = tlist.Count-1; index >=0; index--)
            {
                // Entries still holding the marker from the last call are removed and all others
                // are marked, so removal depends on the marker surviving until the next call;
                // walking backwards keeps RemoveAt from shifting entries not yet visited.
                if (tlist[index].ThreadState == "!REMOVED!")
                    tlist.RemoveAt(index);
                else
                    tlist[index].ThreadState = "!REMOVED!";
            }

            //get list of processes
            Process[] plist = (machine == "") ? Process.GetProcesses() : Process.GetProcesses(machine);

            //loop through processes
            foreach (Process p in plist)
            {
                // This is an exact, case-sensitive match on the process name.
                if (proc_filter == "" || proc_filter == p.ProcessName)
                {
                    foreach (ProcessThread t in p.Threads)
                    {
                        // The filter is compared with the enum name, such as Running or Wait.
                        if (state_filter == "" || state_filter==t.ThreadState.ToString())
                        {
                            Thread actual = null;

                            // A linear search by process and thread id that stops at the first
                            // match.
                            for (index = 0; index < tlist.Count && actual == null; index++)
                            {
                                if( tlist[index].ProcessId == p.Id && tlist[index].ThreadId == t.Id ) 
                                {
                                    actual = tlist[index];
                                }
                            }

                            if (actual == null)
                            {
                                actual = new Thread();
                                tlist.Add(actual);
                            }

                            actual.Set(p, t);
                            // con is null if Connect was never called.
                            actual.SetOraData(con);

                        }
                    }
                }
                // Every process is disposed, including those the filter skipped.
                p.Dispose();
            }
        }
    }
}
