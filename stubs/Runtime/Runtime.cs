// Stand-in for the host runtime: its project state (projects read from a plain XML project file,
// users, variables and their values, equipment models, alarm groups/classes, archives, alarms,
// events, connections), its log and its main thread. Managed objects own the native blocks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using ATL;
using Everywhere.Service.Interop;

namespace RuntimeStandIn
{
    internal unsafe class RtVariable
    {
        public CVariableRT* P;
        public string Name, Groups;
        public int AlarmGroup, AlarmClass;
        public int Id { get { return P->AID; } }
        public int Type { get { return P->m_pcVariable->Type; } }
    }

    internal unsafe class RtGroup
    {
        public CSystemModelGroupList* P;
        public List<RtGroup> Children = new List<RtGroup>();
    }

    internal class RtArchive
    {
        public string Id, Name;
        public HashSet<int> Variables = new HashSet<int>();
        public List<RtArchiveValue> Values = new List<RtArchiveValue>();
    }

    internal struct RtArchiveValue
    {
        public int VariableId;
        public long Timestamp, Status;
        public string Value;
    }

    internal unsafe class RtConnection
    {
        public CVerbindung* P;
        public string Name;
        public HashSet<IntPtr> Variables = new HashSet<IntPtr>();
    }

    /// <summary>One loaded project. Config blocks die with it; alarms and events move on reload.</summary>
    internal unsafe class RtProject
    {
        public CProjektRT* P;
        public string Name, Path;
        public Dictionary<string, string> Users = new Dictionary<string, string>();
        public List<RtVariable> Variables = new List<RtVariable>();
        public List<RtGroup> Models = new List<RtGroup>();
        public List<KeyValuePair<IntPtr, string>> AlarmGroups = new List<KeyValuePair<IntPtr, string>>();
        public List<KeyValuePair<IntPtr, string>> AlarmClasses = new List<KeyValuePair<IntPtr, string>>();
        public List<RtArchive> Archives = new List<RtArchive>();
        public List<IntPtr> Alarms = new List<IntPtr>(), Events = new List<IntPtr>();
        public Dictionary<string, RtConnection> Connections = new Dictionary<string, RtConnection>();
        public int Counter;
        readonly List<KeyValuePair<IntPtr, int[]>> blocks = new List<KeyValuePair<IntPtr, int[]>>();

        public byte* Alloc(int size, int[] handles)
        {
            byte* b = Module1.Alloc(size, handles);
            blocks.Add(new KeyValuePair<IntPtr, int[]>((IntPtr)b, handles));
            return b;
        }

        public void FreeNow(void* b)
        {
            int i = blocks.FindIndex(x => x.Key == (IntPtr)b);
            if (i < 0) return;
            Module1.FreeBlock(b, blocks[i].Value);
            blocks.RemoveAt(i);
        }

        /// <summary>The next change counter value (0 is skipped: a query cookie of 0 means all).</summary>
        public int NextCookie()
        {
            if (++Counter == 0) Counter = 1;
            return Counter;
        }

        public RtVariable Variable(int id) { return Variables.FirstOrDefault(v => v.Id == id); }
        public RtVariable Variable(string name) { return Variables.FirstOrDefault(v => v.Name == name); }

        public void Free()
        {
            foreach (var b in blocks) Module1.FreeBlock((void*)b.Key, b.Value);
            foreach (var a in Alarms) Module1.FreeBlock((void*)a, CAlarm.Handles);
            foreach (var e in Events) Module1.FreeBlock((void*)e, CEintrag.Handles);
            blocks.Clear(); Alarms.Clear(); Events.Clear(); Connections.Clear();
        }
    }

    /// <summary>
    /// The runtime's public-to-assembly API for the Host program and the tests. Changes to the
    /// loaded projects hold Sync; callbacks into the service run outside it.
    /// </summary>
    internal static unsafe class HostRuntime
    {
        internal static readonly object Sync = new object();
        internal static readonly List<RtProject> Projects = new List<RtProject>();
        static readonly List<RtProject> retired = new List<RtProject>();
        static Thread mainThread;

        /// <summary>Enabled log levels (a LogLevel mask).</summary>
        internal static int LogMask = (int)(LogLevel.Error | LogLevel.Warning | LogLevel.Success | LogLevel.Failed | LogLevel.Msg);
        /// <summary>Where the runtime's log lines go; tests may replace it to capture them.</summary>
        internal static Action<string> LogSink = line => Console.WriteLine(line);

        internal const int TypeInt = 1, TypeDouble = 2, TypeBool = 3, TypeString = 4;

        internal static void Log(LogLevel level, string message)
        {
            if (((int)level & LogMask) != 0) LogSink?.Invoke(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + "] " + message);
        }

        internal static void SetMainThread() { mainThread = Thread.CurrentThread; }
        internal static bool IsMainThread { get { return mainThread == null || mainThread == Thread.CurrentThread; } }

        internal static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        /// <summary>Loads the project of the file; records the calling thread as the main thread.</summary>
        internal static void Load(string path)
        {
            var loaded = Read(path);
            lock (Sync) Projects.Add(loaded);
            SetMainThread();
        }

        /// <summary>Reads the named project again from its file into new blocks. The old project's
        /// connections are gone at once; its blocks stay until FreeRetired. Alarms, events and the
        /// change counter carry over.</summary>
        internal static void Reload(string projectName)
        {
            RtProject old;
            lock (Sync) old = Projects.First(p => p.Name == projectName);
            var fresh = Read(old.Path);
            lock (Sync)
            {
                foreach (var a in fresh.Alarms) Module1.FreeBlock((void*)a, CAlarm.Handles);
                foreach (var e in fresh.Events) Module1.FreeBlock((void*)e, CEintrag.Handles);
                fresh.Alarms = old.Alarms; fresh.Events = old.Events;
                old.Alarms = new List<IntPtr>(); old.Events = new List<IntPtr>();
                fresh.Counter = old.Counter;
                old.Connections.Clear();
                Projects[Projects.IndexOf(old)] = fresh;
                retired.Add(old);
            }
            Log(LogLevel.Msg, "Project " + projectName + " reloaded.");
        }

        /// <summary>Reloads every project as the host does: pre(name), Reload(name), post(name) per
        /// project (post also when the reading fails), then FreeRetired.</summary>
        internal static void ReloadAll(Action<string> pre, Action<string> post)
        {
            List<string> names;
            lock (Sync) names = Projects.Select(p => p.Name).ToList();
            foreach (string name in names)
            {
                pre?.Invoke(name);
                try { Reload(name); }
                finally { post?.Invoke(name); }
            }
            FreeRetired();
        }

        /// <summary>The variable's current value as text (null when no variable has that name).</summary>
        internal static string GetValue(string variableName, string projectName = null)
        {
            lock (Sync)
            {
                var v = (projectName == null ? Projects : Projects.Where(p => p.Name == projectName))
                    .Select(p => p.Variable(variableName)).FirstOrDefault(x => x != null);
                return v == null ? null : Module1.Str(v.P->Value);
            }
        }

        /// <summary>The names of the project's open connections, each with its variable count.</summary>
        internal static Dictionary<string, int> Connections(string projectName)
        {
            lock (Sync) return Find(projectName)?.Connections.Values.ToDictionary(c => c.Name, c => c.Variables.Count) ?? new Dictionary<string, int>();
        }

        /// <summary>Frees the blocks of projects replaced by Reload (call after OnPostProjectReload).</summary>
        internal static void FreeRetired()
        {
            lock (Sync) { foreach (var p in retired) p.Free(); retired.Clear(); }
        }

        /// <summary>Frees everything (between tests).</summary>
        internal static void Unload()
        {
            lock (Sync)
            {
                foreach (var p in Projects.Concat(retired)) p.Free();
                Projects.Clear(); retired.Clear();
            }
            mainThread = null;
        }

        internal static RtProject Find(CProjektRT* p)
        {
            lock (Sync) return Projects.FirstOrDefault(x => x.P == p) ?? retired.FirstOrDefault(x => x.P == p);
        }

        internal static RtProject Find(string name)
        {
            lock (Sync) return Projects.FirstOrDefault(x => x.Name == name);
        }

        internal static RtProject Owner(CVariableRT* v, out RtVariable variable)
        {
            lock (Sync)
                foreach (var p in Projects.Concat(retired))
                    if ((variable = p.Variables.FirstOrDefault(x => x.P == v)) != null) return p;
            variable = null;
            return null;
        }

        internal static RtProject Owner(CVerbindung* c, out RtConnection connection)
        {
            lock (Sync)
                foreach (var p in Projects)
                    if ((connection = p.Connections.Values.FirstOrDefault(x => x.P == c)) != null) return p;
            connection = null;
            return null;
        }

        /// <summary>A process value changes (as a write does); false when the text does not convert
        /// to the variable's type or no variable has that name.</summary>
        internal static bool SetValue(string variableName, string value, string projectName = null)
        {
            RtVariable v;
            lock (Sync)
            {
                var p = projectName == null ? Projects.FirstOrDefault(x => x.Variable(variableName) != null) : Find(projectName);
                v = p?.Variable(variableName);
            }
            return v != null && SetValue(v.P, value);
        }

        internal static bool SetValue(CVariableRT* pv, string text)
        {
            var calls = new List<IntPtr>();
            long time, status;
            lock (Sync)
            {
                var p = Owner(pv, out var v);
                if (p == null || !Convert(v.Type, text, out text)) return false;
                Module1.Set(Module1.H(pv, CVariableRT.oValue), text);
                *Module1.At<long>(pv, CVariableRT.oTime) = time = Now;
                *Module1.At<long>(pv, CVariableRT.oStatus) = status = 0;
                foreach (var a in p.Archives.Where(a => a.Variables.Contains(v.Id)))
                    a.Values.Add(new RtArchiveValue { VariableId = v.Id, Timestamp = time, Status = status, Value = text });
                foreach (var c in p.Connections.Values)
                    if (c.Variables.Contains((IntPtr)pv)) calls.Add(c.P->CallbackParam);
            }
            foreach (var param in calls) Notify(param, pv, text, time, status);
            return true;
        }

        /// <summary>Calls the session model behind a connection's callback parameter.</summary>
        internal static void Notify(IntPtr param, CVariableRT* v, string value, long time, long status)
        {
            try
            {
                var target = (Everywhere.Service.Data.ZenonDataModelSessionSpecific)GCHandle.FromIntPtr(param).Target;
                target.OnVariableValueChanged(v, value, time, status);
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "Value change callback failed: " + e.Message);
            }
        }

        /// <summary>Converts text to the canonical text of the type (invariant culture).</summary>
        internal static bool Convert(int type, string text, out string result)
        {
            var ci = CultureInfo.InvariantCulture;
            result = null;
            text = (text ?? "").Trim();
            switch (type)
            {
                case TypeInt:
                    if (long.TryParse(text, NumberStyles.Integer, ci, out long l)) result = l.ToString(ci);
                    break;
                case TypeDouble:
                    if (double.TryParse(text, NumberStyles.Float, ci, out double d)) result = d.ToString("R", ci);
                    break;
                case TypeBool:
                    if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) result = "true";
                    else if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase)) result = "false";
                    break;
                default:
                    result = text;
                    break;
            }
            return result != null;
        }

        static double Numeric(string text)
        {
            if (text == "true") return 1;
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
            return d;
        }

        /// <summary>An alarm comes for the variable (new id, received now) and is logged as an event
        /// too. Returns the alarm id, 0 when no variable has that name.</summary>
        internal static int RaiseAlarm(string variableName, string text, string projectName = null)
        {
            int id;
            lock (Sync)
            {
                var p = projectName == null ? Projects.FirstOrDefault(x => x.Variable(variableName) != null) : Find(projectName);
                var v = p?.Variable(variableName);
                if (v == null) return 0;
                long now = Now;
                id = NewAlarm(p, v, now, 1, text)->Id;
                NewEvent(p, v, now, text);
            }
            Log(LogLevel.Msg, "Alarm " + id + " for " + variableName + ": " + text);
            return id;
        }

        internal static CAlarm* NewAlarm(RtProject p, RtVariable v, long received, long alarmStatus, string text)
        {
            var a = (CAlarm*)Module1.Alloc(sizeof(CAlarm), CAlarm.Handles);
            *Module1.At<int>(a, CAlarm.oId) = p.Alarms.Select(x => ((CAlarm*)x)->Id).DefaultIfEmpty(0).Max() + 1;
            *Module1.At<int>(a, CAlarm.oVariableId) = v.Id;
            *Module1.At<long>(a, CAlarm.oAlarmStatus) = alarmStatus;
            *Module1.At<long>(a, CAlarm.oReceived) = received;
            *Module1.At<double>(a, CAlarm.oValue) = Numeric(Module1.Str(v.P->Value));
            *Module1.At<long>(a, CAlarm.oVariableStatus) = v.P->Status;
            *Module1.At<int>(a, CAlarm.oGroup) = v.AlarmGroup;
            *Module1.At<int>(a, CAlarm.oClass) = v.AlarmClass;
            *Module1.At<int>(a, CAlarm.oCookie) = p.NextCookie();
            Module1.Set(Module1.H(a, CAlarm.oText), text);
            Module1.Set(Module1.H(a, CAlarm.oComputer), Environment.MachineName);
            p.Alarms.Add((IntPtr)a);
            return a;
        }

        internal static CEintrag* NewEvent(RtProject p, RtVariable v, long received, string text)
        {
            var e = (CEintrag*)Module1.Alloc(sizeof(CEintrag), CEintrag.Handles);
            *Module1.At<int>(e, CEintrag.oId) = p.Events.Select(x => ((CEintrag*)x)->Id).DefaultIfEmpty(0).Max() + 1;
            *Module1.At<int>(e, CEintrag.oVariableId) = v?.Id ?? 0;
            *Module1.At<long>(e, CEintrag.oReceived) = received;
            if (v != null)
            {
                *Module1.At<double>(e, CEintrag.oValue) = Numeric(Module1.Str(v.P->Value));
                *Module1.At<long>(e, CEintrag.oVariableStatus) = v.P->Status;
                *Module1.At<int>(e, CEintrag.oGroup) = v.AlarmGroup;
                *Module1.At<int>(e, CEintrag.oClass) = v.AlarmClass;
            }
            *Module1.At<int>(e, CEintrag.oCookie) = p.NextCookie();
            Module1.Set(Module1.H(e, CEintrag.oText), text);
            Module1.Set(Module1.H(e, CEintrag.oComputer), Environment.MachineName);
            p.Events.Add((IntPtr)e);
            return e;
        }

        // ---- the project file ----

        static string S(XElement e, string name, string dflt = "") { return (string)e.Attribute(name) ?? dflt; }
        static long L(XElement e, string name) { return long.Parse(S(e, name, "0"), CultureInfo.InvariantCulture); }
        static double D(XElement e, string name, double dflt) { var s = S(e, name, null); return s == null ? dflt : double.Parse(s, CultureInfo.InvariantCulture); }

        static RtProject Read(string path)
        {
            var x = XDocument.Load(path).Root;
            var p = new RtProject { Name = S(x, "name"), Path = path };
            try { ReadProject(p, x); }
            catch { p.Free(); throw; }
            return p;
        }

        static void ReadProject(RtProject p, XElement x)
        {
            p.P = (CProjektRT*)p.Alloc(sizeof(CProjektRT), CProjektRT.Handles);
            Module1.Set(Module1.H(p.P, CProjektRT.oName), p.Name);
            foreach (var u in x.Elements("User")) p.Users[S(u, "name")] = S(u, "password");
            foreach (var e in x.Elements("Variable"))
            {
                var v = new RtVariable { Name = S(e, "name"), Groups = S(e, "groups"),
                    AlarmGroup = (int)L(e, "alarmGroup"), AlarmClass = (int)L(e, "alarmClass") };
                v.P = (CVariableRT*)p.Alloc(sizeof(CVariableRT), CVariableRT.Handles);
                var b = (CVariableBase*)p.Alloc(sizeof(CVariableBase), CVariableBase.Handles);
                var par = (CVarPar*)p.Alloc(sizeof(CVarPar), CVarPar.Handles);
                int type = Array.IndexOf(new[] { "int", "double", "bool", "string" }, S(e, "type", "double")) + 1;
                if (type == 0) throw new FormatException("Variable " + v.Name + ": unknown type " + S(e, "type"));
                *Module1.At<int>(v.P, CVariableRT.oId) = (int)L(e, "id");
                *(CVariableBase**)Module1.At<long>(v.P, CVariableRT.oBase) = b;
                Module1.Set(Module1.H(v.P, CVariableRT.oUnit), S(e, "unit"));
                if (!Convert(type, S(e, "value"), out string value)) throw new FormatException("Variable " + v.Name + ": bad value");
                Module1.Set(Module1.H(v.P, CVariableRT.oValue), value);
                *Module1.At<long>(v.P, CVariableRT.oTime) = e.Attribute("time") != null ? L(e, "time") : Now;
                *Module1.At<long>(v.P, CVariableRT.oStatus) = L(e, "status");
                Module1.Set(Module1.H(b, CVariableBase.oName), v.Name);
                *(CVarPar**)Module1.At<long>(b, CVariableBase.oPar) = par;
                Module1.Set(Module1.H(b, CVariableBase.oIdent), S(e, "identification"));
                *Module1.At<double>(b, CVariableBase.oMin) = D(e, "min", 0);
                *Module1.At<double>(b, CVariableBase.oMax) = D(e, "max", 0);
                *Module1.At<int>(b, CVariableBase.oType) = type;
                Module1.Set(Module1.H(par, CVarPar.oLabel), S(e, "label"));
                p.Variables.Add(v);
            }
            foreach (var m in x.Elements("EquipmentModel")) p.Models.Add(ReadGroup(p, m, sizeof(CSystemModel)));
            foreach (var g in x.Elements("AlarmGroup")) p.AlarmGroups.Add(ReadGruppe(p, g));
            foreach (var g in x.Elements("AlarmClass")) p.AlarmClasses.Add(ReadGruppe(p, g));
            foreach (var a in x.Elements("Archive"))
            {
                var ar = new RtArchive { Id = S(a, "id"), Name = S(a, "name") };
                foreach (var s in S(a, "variables").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    ar.Variables.Add(int.Parse(s, CultureInfo.InvariantCulture));
                foreach (var v in a.Elements("Value"))
                    ar.Values.Add(new RtArchiveValue { VariableId = (int)L(v, "variable"), Timestamp = L(v, "time"), Status = L(v, "status"), Value = S(v, "value") });
                p.Archives.Add(ar);
            }
            foreach (var e in x.Elements("Alarm"))
            {
                var v = p.Variable((int)L(e, "variable")) ?? throw new FormatException("Alarm: unknown variable");
                var a = NewAlarm(p, v, L(e, "received"), e.Attribute("status") != null ? L(e, "status") : L(e, "cleared") != 0 ? 0 : 1, S(e, "text"));
                if (e.Attribute("id") != null) *Module1.At<int>(a, CAlarm.oId) = (int)L(e, "id");
                *Module1.At<long>(a, CAlarm.oCleared) = L(e, "cleared");
                *Module1.At<long>(a, CAlarm.oAcknowledged) = L(e, "acknowledged");
                Module1.Set(Module1.H(a, CAlarm.oUser), S(e, "user"));
                Module1.Set(Module1.H(a, CAlarm.oComment), S(e, "comment"));
            }
            foreach (var e in x.Elements("Event"))
            {
                var ev = NewEvent(p, p.Variable((int)L(e, "variable")), L(e, "received"), S(e, "text"));
                if (e.Attribute("id") != null) *Module1.At<int>(ev, CEintrag.oId) = (int)L(e, "id");
                Module1.Set(Module1.H(ev, CEintrag.oUser), S(e, "user"));
                Module1.Set(Module1.H(ev, CEintrag.oComment), S(e, "comment"));
            }
        }

        static RtGroup ReadGroup(RtProject p, XElement e, int size)
        {
            var g = new RtGroup { P = (CSystemModelGroupList*)p.Alloc(size, CSystemModelGroupList.Handles) };
            Module1.Set(Module1.H(g.P, CSystemModelGroupList.oId), S(e, "id"));
            Module1.Set(Module1.H(g.P, CSystemModelGroupList.oName), S(e, "name"));
            foreach (var c in e.Elements("Group")) g.Children.Add(ReadGroup(p, c, sizeof(CSystemModelGroup)));
            return g;
        }

        static KeyValuePair<IntPtr, string> ReadGruppe(RtProject p, XElement e)
        {
            var g = (CGruppe*)p.Alloc(sizeof(CGruppe), CGruppe.Handles);
            *Module1.At<int>(g, CGruppe.oNumber) = (int)L(e, "number");
            Module1.Set(Module1.H(g, CGruppe.oName), S(e, "name"));
            Module1.Set(Module1.H(g, CGruppe.oDescription), S(e, "description"));
            return new KeyValuePair<IntPtr, string>((IntPtr)g, S(e, "groups"));
        }
    }
}
