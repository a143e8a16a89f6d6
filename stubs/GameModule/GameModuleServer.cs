// Stand-in for a running S-ARGAME game module (a Unity program): it holds the scene model (loaded from a JSON
// file), shares it with the editor over length-prefixed JSON on 127.0.0.1 (Tabula.RPC.Shared.Connection),
// answers the module RPCs from its own state, applies the editor's changes and sends its own back.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tabula.PMCore;
using Tabula.RPC.Shared;
using Tabula.SharedObjectMap;

namespace Tabula.GameModule
{
    public class GameModuleServer
    {
        public readonly Model Model;
        public readonly ObjectMap Map = new ObjectMap();
        public int Port { get; private set; }
        public Action<int> OnQuit;

        // module state the editor drives
        public bool[] CalibratorConfig = new bool[5];
        public int ResetCount;
        public int BackgroundIndex;
        public float BackgroundScale = 0.5f;
        public int SceneIndex;
        public readonly List<string> ActionsRun = new List<string>();

        readonly string _path;
        readonly JObject _file;
        readonly List<EntityCreate> _entities_to_create;
        readonly Dictionary<string, string> _icons;
        readonly List<string> _scenes;
        readonly int _background_count;
        readonly List<string> _auth_codes;

        readonly object _lock = new object();
        readonly List<Connection> _clients = new List<Connection>();
        TcpListener _listener;
        long _calls, _exceptions, _closed_sent, _closed_received;

        static readonly JsonSerializer Json = Connection.Json;

        public GameModuleServer(string model_path)
        {
            _path = model_path;
            _file = JObject.Parse(File.ReadAllText(model_path));
            Model = _file["model"].ToObject<Model>(Json);
            Map.Register(Model);
            _entities_to_create = _file["entities_to_create"]?.ToObject<List<EntityCreate>>(Json) ?? new List<EntityCreate>();
            _icons = _file["icons"]?.ToObject<Dictionary<string, string>>(Json) ?? new Dictionary<string, string>();
            _scenes = _file["scenes"]?.ToObject<List<string>>(Json) ?? new List<string>();
            _background_count = _file["backgrounds"]?.ToObject<int>() ?? 0;
            var rnd = new Random();
            _auth_codes = new List<string>() { rnd.Next(1000, 10000).ToString(), rnd.Next(100000, 1000000).ToString() };
        }

        // port 0: a free one
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(_accept_loop);
        }

        public void Stop()
        {
            _listener?.Stop();
            foreach (var c in _clients.ToArray())
                c.Close();
        }

        async Task _accept_loop()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                var c = new Connection(tcp);
                c.OnMessage = (m) => _on_message(c, m);
                c.OnClosed = () =>
                {
                    lock (_lock)
                    {
                        _clients.Remove(c);
                        _closed_sent += c.MessagesSent;
                        _closed_received += c.MessagesReceived;
                    }
                };
                lock (_lock) _clients.Add(c);
                c.Start();
            }
        }

        // a change made by the module itself: applied and sent to every editor
        public void SetField(GuidObject o, string name, object value)
        {
            lock (_lock)
                _apply(new Message() { op = "set", guid = o.__guid, name = name, value = JToken.FromObject(value, Json) }, null);
        }

        void _on_message(Connection c, Message m)
        {
            lock (_lock)
            {
                try
                {
                    switch (m.op)
                    {
                        case "call":
                            _calls++;
                            c.Reply(m, _call(m.name, m.args));
                            break;
                        case "model":
                            c.Reply(m, JToken.FromObject(Model, Json));
                            break;
                        case "method":
                            _calls++;
                            c.Reply(m, _method(Map.Get(m.guid), m.name, m.args));
                            break;
                        case "property":
                            c.Reply(m, _property(m.name));
                            break;
                        case "set":
                            _apply(m, c);
                            break;
                        case "batch":
                            foreach (var sub in m.value)
                            {
                                var s = sub.ToObject<Message>(Json);
                                s.op = "set";
                                Map.Apply(s, new List<GuidObject>(), new List<GuidObject>());
                            }
                            foreach (var s in m.value) s["op"] = "set";
                            _broadcast(m, c);
                            break;
                        default:    // list_*: the sender has applied it; dict_*: every editor (the sender too) applies the module's result
                            _apply(m, m.op.StartsWith("list_") ? c : null);
                            c.Reply(m, null);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _exceptions++;
                    try { c.Reply(m, null, ex.Message); } catch { }
                }
            }
        }

        void _apply(Message m, Connection except)
        {
            Map.Apply(m, new List<GuidObject>(), new List<GuidObject>());
            _broadcast(m, except);
        }

        void _broadcast(Message m, Connection except)
        {
            foreach (var c in _clients.ToArray())
            {
                if (c == except) continue;
                try { c.Send(m); } catch { }
            }
        }

        JToken _call(string name, JArray args)
        {
            switch (name)
            {
                case "GetProtocolVersion": return 10;
                case "GetIconList": return JToken.FromObject(_icons.Keys.ToList());
                case "GetIcon": return _icons.TryGetValue((string)args[0], out var b64) ? JToken.FromObject(Convert.FromBase64String(b64)) : JValue.CreateNull();
                case "GetAuthCodes": return JToken.FromObject(_auth_codes);
                case "GetStatistics": return JToken.FromObject(_statistics(), Json);
                case "GetScenes": return JToken.FromObject(_scenes);
                case "GetCurrentSceneIndex": return SceneIndex;
                case "LoadScene":
                    var index = (int)args[0];
                    if (index < 0 || index >= _scenes.Count) throw new ArgumentOutOfRangeException(nameof(index));
                    SceneIndex = index;
                    return JValue.CreateNull();
                case "GetWindowHandle": return Process.GetCurrentProcess().MainWindowHandle.ToInt64().ToString();
                case "GetEntitiesToCreate":
                    var categories = ((string)args[0])?.Split(',').Select(s => s.Trim()).ToList();
                    return JToken.FromObject(_entities_to_create.Where(e => categories == null || categories.Contains(e.category)).ToList(), Json);
                case "CreateEntity": return _create_entity(args[0].ToObject<Entity>(Json), (long)args[1]);
                case "CreateStructure": return _create_structure(args[0].ToObject<Structure>(Json));
                case "Quit":
                    var code = (int)args[0];
                    Task.Run(async () => { await Task.Delay(100); OnQuit?.Invoke(code); });
                    return JValue.CreateNull();
            }
            throw new MissingMethodException("GameModule", name);
        }

        List<NamedValue> _statistics()
        {
            return new List<NamedValue>()
            {
                // no players join a stand-in
                new NamedValue("players_waiting", 0),
                new NamedValue("players_setup", 0),
                new NamedValue("players_ready", 0),
                new NamedValue("players_playing", 0),
                new NamedValue("server_connections", _clients.Count),
                new NamedValue("server_exceptions", _exceptions),
                new NamedValue("server_calls", _calls),
                new NamedValue("server_messages_sent_count", _closed_sent + _clients.Sum(c => c.MessagesSent)),
                new NamedValue("server_messages_received_count", _closed_received + _clients.Sum(c => c.MessagesReceived)),
            };
        }

        // a new entity of the template's type, in the model (no parent) or as an effect of a structure
        JToken _create_entity(Entity e, long parent_guid)
        {
            GuidObject owner = parent_guid > 0 ? Map.Get(parent_guid) : Model;
            if (owner == null || (parent_guid > 0 && owner is not Structure))
                return JValue.CreateNull();

            var template = _entities_to_create.FirstOrDefault(t => t.type == e.type);
            var source = JToken.FromObject(template ?? e, Json);
            var created = owner is Structure ? source.ToObject<StructureEffect>(Json) : source.ToObject<Entity>(Json);
            created.__guid = -1;
            created.position = new Vector2f(e.position?.x ?? 0, e.position?.y ?? 0);
            created.name = string.IsNullOrEmpty(e.name) || e.name == template?.name ? $"{e.type} {Map.Objects.Count}" : e.name;
            created.show_editor = true;

            var m = new Message() { op = "list_add", guid = owner.__guid, name = owner is Structure ? "effects" : "Entities", value = JToken.FromObject(created, Json) };
            _apply(m, null);
            return m.value;
        }

        JToken _create_structure(Structure s)
        {
            s.__guid = -1;
            if (string.IsNullOrEmpty(s.name)) s.name = $"Structure {Model.Structures.Count + 1}";
            var m = new Message() { op = "list_add", guid = Model.__guid, name = "Structures", value = JToken.FromObject(s, Json) };
            _apply(m, null);
            return m.value;
        }

        // CallMethod on a shared object
        JToken _method(GuidObject target, string name, JArray args)
        {
            switch (target)
            {
                case Model _:
                    switch (name)
                    {
                        case "ConfigureCalibrator":
                            for (int i = 0; i < 5; i++) CalibratorConfig[i] = (bool)args[i];
                            return true;
                        case "ResetGame":
                            ResetCount++;
                            return true;
                        case "SetBackground":
                            if (_background_count == 0) return false;
                            BackgroundIndex = (int)args[0] % _background_count;
                            return true;
                        case "SetBackgroundScale":
                            BackgroundScale = (float)args[0];
                            return true;
                        case "SaveModel":
                            SaveModel();
                            return true;
                        case "AddStructuresFromCalibration":
                            if ((bool)args[1])
                                _apply(new Message() { op = "list_clear", guid = Model.__guid, name = "Structures" }, null);
                            foreach (var shape in args[0])
                            {
                                var points = shape.Select(p => new Vector2f((float)p[0], (float)p[1])).ToList();
                                if (points.Count < 3) continue;
                                var center = new Vector2f(points.Average(p => p.x), points.Average(p => p.y));
                                _create_structure(new Structure() { position = center, vertices = points.Select(p => new Vector2f(p.x - center.x, p.y - center.y)).ToList() });
                            }
                            return true;
                        case "SetEditingPolygon":
                            _apply(new Message() { op = "list_clear", guid = Model.Polygon.__guid, name = "vertices" }, null);
                            return true;
                    }
                    break;

                case OutputSurface s:
                    switch (name)
                    {
                        case "ResetSurfaceWarp":
                            _apply(new Message() { op = "list_clear", guid = s.__guid, name = "vertices" }, null);
                            foreach (var (x, y) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                                _apply(new Message() { op = "list_add", guid = s.__guid, name = "vertices", value = JToken.FromObject(new Vector2f(x, y), Json) }, null);
                            return true;
                        case "ResetOffsetTiling":
                            foreach (var (v, value) in new[] { (s.offset, 0f), (s.tiling, 1f) })
                            {
                                _apply(new Message() { op = "set", guid = v.__guid, name = "x", value = value }, null);
                                _apply(new Message() { op = "set", guid = v.__guid, name = "y", value = value }, null);
                            }
                            // and the region (the part of the screen the output shows) is the whole screen again
                            foreach (var (field, value) in new[] { ("x", 0f), ("y", 0f), ("width", 1f), ("height", 1f) })
                                _apply(new Message() { op = "set", guid = s.__guid, name = field, value = value }, null);
                            return true;
                    }
                    break;

                case Entity e:
                    // the entity's button actions
                    if (e.fields.Any(f => f.type == "button" && (f.action == name || (string.IsNullOrEmpty(f.action) && f.name == name))))
                    {
                        ActionsRun.Add($"{e.name}.{name}");
                        return true;
                    }
                    break;
            }
            throw new MissingMethodException(target?.GetType().Name ?? "null", name);
        }

        JToken _property(string name)
        {
            switch (name)
            {
                case "BackgroundCount": return _background_count;
                case "BackgroundScale": return BackgroundScale;
            }
            throw new MissingMemberException("Model", name);
        }

        // writes the model back into its JSON file (without guids)
        public void SaveModel()
        {
            lock (_lock)
            {
                _file["model"] = JToken.Parse(SharedObjectMap.SharedObjectMap.CleanJsonFromGuids(JToken.FromObject(Model, Json).ToString()));
                File.WriteAllText(_path, _file.ToString(Formatting.Indented));
            }
        }
    }
}
