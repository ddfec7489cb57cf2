/*
 * Stores voyage plans, GPS tracks and own map items in a local SQLite file through direct calls
 * into winsqlite3. The constructor opens the file, sets WAL journaling and creates three tables.
 * Every query then goes through Prepare, which binds all arguments as UTF-16 text, and through
 * Exec or Rows, which step and finalize the statement. Save, Import and DeletePlan run inside
 * BEGIN IMMEDIATE transactions that roll back on any exception. A track is split in two: its
 * voyages row holds a stripped copy, while its points are appended one per row to gps_samples and
 * can never be shortened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    [Serializable]public sealed class VoyagePoint { public double lat; public double lon; public long utc; public bool simulated; }
    /// <summary>
    /// Field initializers give each new instance a fresh 32-hex-digit id and the current UTC time
    /// in round-trip "o" format; for routes the whole object is the JSON payload.
    /// </summary>
    [Serializable]public sealed class VoyagePlan { public string id = Guid.NewGuid().ToString("N"), name = "Uusi reitti", kind = "route", createdUtc = DateTime.UtcNow.ToString("o"); public bool automatic, showInBackground, landChecked; public float draft = 1f, margin = .5f; public PlanningVessel vessel; public RoutePreference preference; public bool needsReview; public List<VoyagePoint> points = new List<VoyagePoint>(); public List<RouteIssue> issues = new List<RouteIssue>(); public int validationVersion; public RouteAppearance appearance = new RouteAppearance(); public string planningReport = ""; }
    public sealed class VoyageStore : IDisposable
    {
        /// <summary>
        /// IntPtr.Zero means closed or never opened: Prepare then throws ObjectDisposedException
        /// and Error returns a fixed message.
        /// </summary>
        IntPtr database;
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_open16",CharSet=CharSet.Unicode,ExactSpelling=true)]static extern int sqlite3_open16(string path,out IntPtr db);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_prepare16_v2",CharSet=CharSet.Unicode,ExactSpelling=true)]static extern int sqlite3_prepare16_v2(IntPtr db,string sql,int bytes,out IntPtr statement,IntPtr tail);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_bind_text16",CharSet=CharSet.Unicode,ExactSpelling=true)]static extern int sqlite3_bind_text16(IntPtr statement,int index,string value,int bytes,IntPtr destructor);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_step")]static extern int sqlite3_step(IntPtr statement);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_finalize")]static extern int sqlite3_finalize(IntPtr statement);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_close")]static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_busy_timeout")]static extern int sqlite3_busy_timeout(IntPtr db,int milliseconds);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_errmsg16")]static extern IntPtr sqlite3_errmsg16(IntPtr db);
        [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_column_text16")]static extern IntPtr sqlite3_column_text16(IntPtr statement,int column);
        public VoyageStore(string path)
        {
            // GetFullPath makes a bare file name resolve to the working directory; otherwise
            // GetDirectoryName would return an empty string and CreateDirectory would throw.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The message is read before Dispose, because Dispose zeroes the handle and Error
            // would then return only the fixed text.
            if(sqlite3_open16(path,out database)!=0){var fault=Error();Dispose();throw new IOException(fault);}
            // A locked database is retried for up to 2000 ms before a step fails with SQLITE_BUSY.
            sqlite3_busy_timeout(database,2000);Exec("PRAGMA journal_mode=WAL");Exec("PRAGMA synchronous=FULL");
            Exec("CREATE TABLE IF NOT EXISTS voyages(id TEXT PRIMARY KEY,kind TEXT NOT NULL,name TEXT NOT NULL,utc TEXT NOT NULL,payload TEXT NOT NULL)");
            Exec("CREATE TABLE IF NOT EXISTS gps_samples(voyage_id TEXT NOT NULL,sequence INTEGER NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(voyage_id,sequence))");
            Exec("CREATE TABLE IF NOT EXISTS own_map_items(id TEXT PRIMARY KEY,payload TEXT NOT NULL)");
            // The table_info rows start with cid and name, so r[1] is the column name; the CREATE
            // statement above omits display_background, so a new database also gets it here.
            var columns=Rows("PRAGMA table_info(voyages)",2);
            if(!columns.Exists(r=>r[1]=="display_background"))Exec("ALTER TABLE voyages ADD COLUMN display_background INTEGER NOT NULL DEFAULT 0");
            Exec("PRAGMA user_version=4");
        }
        string Error(){return database==IntPtr.Zero?"SQLite ei käytettävissä":Marshal.PtrToStringUni(sqlite3_errmsg16(database));}
        IntPtr Prepare(string sql,string[] arguments)
        {
            if(database==IntPtr.Zero)throw new ObjectDisposedException(nameof(VoyageStore));
            // A length of -1 reads the SQL up to its terminator, and a null tail means only the
            // first statement is compiled.
            IntPtr statement;if(sqlite3_prepare16_v2(database,sql,-1,out statement,IntPtr.Zero)!=0)throw new IOException(Error());
            // Parameters are 1-based and null becomes an empty string; the destructor value -1 is
            // SQLITE_TRANSIENT, so SQLite copies the text before the call returns.
            for(var i=0;i<arguments.Length;i++)if(sqlite3_bind_text16(statement,i+1,arguments[i]??"",-1,new IntPtr(-1))!=0){sqlite3_finalize(statement);throw new IOException(Error());}
            return statement;
        }
        void Exec(string sql,params string[] arguments){var s=Prepare(sql,arguments);try{int r;do r=sqlite3_step(s);while(r==100);if(r!=101)throw new IOException(Error());}finally{sqlite3_finalize(s);}}
        public void Save(VoyagePlan plan)
        {
            Validate(plan);
            Exec("BEGIN IMMEDIATE");
            // A failing ROLLBACK is swallowed so that the original exception is the one rethrown.
            try{SaveCore(plan);Exec("COMMIT");}catch{try{Exec("ROLLBACK");}catch{}throw;}
        }
        void SaveCore(VoyagePlan plan)
        {
            var stored=plan;
            // For a track only these seven fields are kept in the payload; points, issues, vessel
            // and appearance fall back to their defaults, because the points live in gps_samples.
            if(plan.kind=="track")stored=new VoyagePlan{id=plan.id,name=plan.name,kind=plan.kind,createdUtc=plan.createdUtc,draft=plan.draft,margin=plan.margin,automatic=plan.automatic};
            // The utc column records the time of saving, not createdUtc, so ListMetadata lists the
            // most recently saved plans first.
            Exec("INSERT OR REPLACE INTO voyages(id,kind,name,utc,payload,display_background) VALUES(?,?,?,?,?,?)",plan.id,plan.kind,plan.name,DateTime.UtcNow.ToString("o"),JsonUtility.ToJson(stored),plan.showInBackground?"1":"0");
            if(plan.kind=="track")
            {
                // Samples are append-only: with 10 stored and 15 points, sequences 10 to 14 are
                // inserted; with 8 points the save throws and the transaction rolls back. Stored
                // points below the count are never rewritten.
                var existing=int.Parse(Rows("SELECT COUNT(*) FROM gps_samples WHERE voyage_id=?",1,plan.id)[0][0],CultureInfo.InvariantCulture);
                if(existing>plan.points.Count)throw new InvalidDataException("Alkuperäistä GPS-jälkeä ei voi lyhentää tallennuksessa.");
                for(var i=existing;i<plan.points.Count;i++)Exec("INSERT INTO gps_samples(voyage_id,sequence,payload) VALUES(?,?,?)",plan.id,i.ToString(CultureInfo.InvariantCulture),JsonUtility.ToJson(plan.points[i]));
            }
        }
        public void Import(PersonalNavigationDocument document,string[] replaceRoutes=null,string[] replaceItems=null)
        {
            // The whole document is checked before the transaction opens, so a rejected document
            // changes nothing.
            if(document==null||document.version!=1||document.routes==null||document.items==null||document.routes.Count>500||document.items.Count>10000)throw new InvalidDataException("Virheellinen oma aineisto.");
            var ids=new HashSet<string>();long total=0;
            // Only routes are accepted, and their ids must be unique within the document; Validate
            // may also fill in a missing appearance or issue list.
            foreach(var route in document.routes){Validate(route);if(route.kind!="route"||!ids.Add(route.id))throw new InvalidDataException("Reittitunnus toistuu tai aineisto sisältää jälkiä.");total+=route.points.Count;}
            // The point total is kept as a long and capped across all routes. The set is then
            // reused for items, so item ids are checked separately from route ids.
            if(total>200000)throw new InvalidDataException("Liikaa reittipisteitä.");ids.Clear();
            foreach(var item in document.items){PersonalNavigationValidation.Item(item);if(!ids.Add(item.id))throw new InvalidDataException("Oman kohteen tunnus toistuu.");}
            Exec("BEGIN IMMEDIATE");
            try{
                // The deletions share the transaction with the inserts, so a later failure
                // restores the deleted rows.
                if(replaceRoutes!=null)foreach(var id in replaceRoutes){Exec("DELETE FROM gps_samples WHERE voyage_id=?",id);Exec("DELETE FROM voyages WHERE id=?",id);}
                if(replaceItems!=null)foreach(var id in replaceItems)Exec("DELETE FROM own_map_items WHERE id=?",id);
                foreach(var route in document.routes)SaveCore(route);foreach(var item in document.items)SaveItem(item);Exec("COMMIT");
            }catch{try{Exec("ROLLBACK");}catch{}throw;}
        }
        /// <summary>
        /// Besides throwing InvalidDataException, this method replaces a null appearance or issue
        /// list, so it changes the plan it checks.
        /// </summary>
        public static void Validate(VoyagePlan plan)
        {
            if(plan==null||string.IsNullOrWhiteSpace(plan.id)||plan.id.Length>100||plan.name==null||plan.name.Length>256||plan.kind!="route"&&plan.kind!="track"||
                !PersonalNavigationValidation.Finite(plan.draft,.1f,40f)||!PersonalNavigationValidation.Finite(plan.margin,0,10)||plan.preference<RoutePreference.PreferFairways||plan.preference>RoutePreference.Islands||plan.points==null||plan.points.Count>200000||
                plan.points.Exists(p=>p==null||!VesselProfile.Finite(p.lat)||!VesselProfile.Finite(p.lon)||Math.Abs(p.lat)>90||Math.Abs(p.lon)>180))throw new InvalidDataException("Virheellinen tallennettu suunnitelma tai GPS-jälki.");
            if(plan.appearance==null)plan.appearance=new RouteAppearance();PersonalNavigationValidation.Appearance(plan.appearance);
            // The vessel is checked only once it is confirmed.
            if(plan.vessel!=null&&plan.vessel.confirmed)PersonalNavigationValidation.Vessel(plan.vessel);
            if(plan.issues==null)plan.issues=new List<RouteIssue>();
            // Segment i joins points i and i+1, so 5 points give segments 0 to 3; a plan with
            // fewer than two points cannot hold any issue.
            if(plan.issues.Count>10000||plan.issues.Exists(i=>i==null||i.firstSegment<0||i.lastSegment<i.firstSegment||i.lastSegment>=plan.points.Count-1||(int)i.problems<1||(int)i.problems>511||i.message==null||i.message.Length>2048))throw new InvalidDataException("Virheelliset reitin ongelmamerkinnät.");
            // An accepted issue needs an "o" timestamp whose kind is UTC, so a local or offset
            // time is rejected.
            foreach(var issue in plan.issues){if((issue.acceptedUtc??"").Length>64||issue.accepted&&(!DateTime.TryParseExact(issue.acceptedUtc,"o",CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var accepted)||accepted.Kind!=DateTimeKind.Utc))throw new InvalidDataException("Virheellinen ongelmakohdan hyväksymiskuittaus.");}
        }
        /// <summary>
        /// Every column is read as UTF-16 text, so COUNT(*) arrives as a digit string and a NULL
        /// column as null.
        /// </summary>
        List<string[]> Rows(string sql,int columns,params string[] arguments)
        {
            var list=new List<string[]>();var s=Prepare(sql,arguments);
            try{int r;while((r=sqlite3_step(s))==100){var row=new string[columns];for(var i=0;i<columns;i++)row[i]=Marshal.PtrToStringUni(sqlite3_column_text16(s,i));list.Add(row);}if(r!=101)throw new IOException(Error());}finally{sqlite3_finalize(s);}
            return list;
        }
        /// <summary>
        /// Only the id, kind, name and background flag are filled; the other fields keep their
        /// defaults.
        /// </summary>
        public List<VoyagePlan> ListMetadata(){var list=new List<VoyagePlan>();foreach(var row in Rows("SELECT id,kind,name,display_background FROM voyages ORDER BY utc DESC",4))list.Add(new VoyagePlan{id=row[0],kind=row[1],name=row[2],showInBackground=row[3]=="1"});return list;}
        public VoyagePlan Get(string id)
        {
            // Id is the primary key, so zero rows means the plan is missing.
            var rows=Rows("SELECT payload,display_background FROM voyages WHERE id=?",2,id);if(rows.Count!=1)throw new InvalidDataException("Suunnitelmaa ei löytynyt.");
            var p=JsonUtility.FromJson<VoyagePlan>(rows[0][0]);p.showInBackground=rows[0][1]=="1";
            // Samples are read in sequence order; if there are none, the points from the payload
            // are kept.
            if(p.kind=="track"){var points=Rows("SELECT payload FROM gps_samples WHERE voyage_id=? ORDER BY sequence",1,id);if(points.Count>0){p.points.Clear();foreach(var row in points)p.points.Add(JsonUtility.FromJson<VoyagePoint>(row[0]));}}
            // Stored data is checked again on reading, so a corrupt row throws instead of being
            // returned.
            Validate(p);
            return p;
        }
        /// <summary>
        /// One query runs per plan, and a single invalid plan makes the whole load throw.
        /// </summary>
        public List<VoyagePlan> Load(){var list=new List<VoyagePlan>();foreach(var m in ListMetadata())list.Add(Get(m.id));return list;}
        public void DeletePlan(string id){Exec("BEGIN IMMEDIATE");try{Exec("DELETE FROM gps_samples WHERE voyage_id=?",id);Exec("DELETE FROM voyages WHERE id=?",id);Exec("COMMIT");}catch{try{Exec("ROLLBACK");}catch{}throw;}}
        public void SaveItem(OwnMapItem item){PersonalNavigationValidation.Item(item);Exec("INSERT OR REPLACE INTO own_map_items(id,payload) VALUES(?,?)",item.id,JsonUtility.ToJson(item));}
        public List<OwnMapItem> LoadItems(){var list=new List<OwnMapItem>();foreach(var row in Rows("SELECT payload FROM own_map_items ORDER BY id",1)){var i=JsonUtility.FromJson<OwnMapItem>(row[0]);PersonalNavigationValidation.Item(i);list.Add(i);}return list;}
        /// <summary>
        /// This runs outside any transaction, and an unknown id is not an error.
        /// </summary>
        public void DeleteItem(string id){Exec("DELETE FROM own_map_items WHERE id=?",id);}
        /// <summary>
        /// Calling Dispose again does nothing, and the result of close is ignored.
        /// </summary>
        public void Dispose(){if(database!=IntPtr.Zero){sqlite3_close(database);database=IntPtr.Zero;}}
    }
}
