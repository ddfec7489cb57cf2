/* Stand-in for Windows's system SQLite (winsqlite3.dll): the same library as Debian's libsqlite3
   under another name. This empty library only links libsqlite3, so DllImport("winsqlite3") loads
   it and finds the sqlite3_* entry points in it. */
