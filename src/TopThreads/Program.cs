/*
 * Reads command-line options into a ThreadList and opens an ODBC connection if a DSN is given. It
 * then fetches, sorts and prints the thread table once, or repeatedly in top mode, where
 * keystrokes change the sort or quit. The connection is closed at the end.
 */
using System;
using System.Threading;
using Mono.Options;

namespace TopThreads
{
    class Program
    {
        static void Main(string[] args)
        {
            // An empty DSN means Connect is never called.
            string dsn="";
            ThreadList tlist = new ThreadList();
            bool loop = false;
            int delay = 3;
            bool help = false;

            // Number options are typed, so text that is not a number gives an OptionException.
            OptionSet p = new OptionSet() {
                { "m|machine=",  "threads from remote machine",
                   v => tlist.machine = v},
                { "p|process=",  "processname filter",
                   v => tlist.proc_filter = v},
                { "s|state=",   "state filter",
                   v => tlist.state_filter = v},
                { "c|connect=",  "connection string: DSN=ORCL;UID=system;PWD=x;", 
                   v => dsn = v},
                { "t",  "top mode with refresh", 
                   v => loop = true},
                { "l|lines=",  "show n lines", 
                   (int v) => tlist.lines = v},
                { "r|refresh=",  "refresh timer (seconds)", 
                   (int v) => delay = v},
                { "x|sort=", "sort 1 (cpu total), 2 (cpu diff), 3 (procname), 4 (threadid)",
                   (int v) => tlist.Sort = v},
                { "h",   "help",
                   v => help = true},
            };

            try
            {
                // Only OptionException is caught here, which includes a number option whose value
                // is not a number.
                p.Parse(args);
            }
            catch (OptionException e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("Try `greet --help' for more information.");
                return;
            }
            if (help)
            {
                p.WriteOptionDescriptions(Console.Out);
                return;
            }

            // Without -c the list's connection stays null and is still handed to every thread's
            // SetOraData.
            if(dsn != "")
            {
                Console.Write("Oracle Connect...");
                tlist.Connect(dsn);
                Console.WriteLine("DONE");
            }

            // The do-while always runs at least once, so without -t the program prints a single
            // snapshot.
            do
            {
                tlist.Get();
                // The screen is cleared before printing so each refresh replaces the previous
                // table.
                Console.Clear();
                tlist.Print();

                if (loop)
                {
                    // Waits up to delay seconds in 100 ms steps and leaves early when a key is
                    // pressed; for example, a delay of 3 allows at most 30 sleeps, and a delay of
                    // 0 or less skips the wait.
                    for (int i = 1; i <= (delay * 10) && !Console.KeyAvailable; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }

                    if (Console.KeyAvailable)
                    {
                        // Passing true keeps the pressed key from being echoed onto the table.
                        var key = Console.ReadKey(true);
                        switch (key.KeyChar)
                        {
                            // 'o', 'r' and any unlisted key change nothing, so their only effect
                            // is ending the wait early and refreshing at once.
                            case 'o':
                                break;
                            case 'r':
                                break;
                            case 's':
                                // The Sort setter turns 5 back into 1, so repeated 's' cycles 1,
                                // 2, 3, 4, 1.
                                tlist.Sort++;
                                break;
                            case 'c':
                                tlist.Sort = 1;
                                break;
                            case 'd':
                                tlist.Sort = 2;
                                break;
                            case 'n':
                                tlist.Sort = 3;
                                break;
                            case 'p':
                                tlist.Sort = 4;
                                break;
                            // Clearing loop lets the current pass finish, and then the do-while
                            // exits.
                            case 'q':
                                loop = false;
                                break;
                        }
                    }
                }

            } while (loop);

            // Disconnect checks for a null connection, so it runs whether or not -c was given.
            tlist.Disconnect();

        }
    }
}   
