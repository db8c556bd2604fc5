-- Stand-in for an Oracle server's dictionary views v$process and v$session, for SQLite through the SQLite ODBC driver.
-- Only the columns that TopThreads reads. Both start with no rows.
create table v$process (addr varchar2(16), spid varchar2(24));
create table v$session (sid number, "SERIAL#" number, paddr varchar2(16), username varchar2(128), osuser varchar2(128), program varchar2(84));
