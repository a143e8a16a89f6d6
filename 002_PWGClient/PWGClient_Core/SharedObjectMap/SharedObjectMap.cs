using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tabula.SharedObjectMap
{
    // The editor's side of the shared map: the objects received from the module and their views
    public static class SharedObjectMap
    {
        public static readonly ObjectMap Map = new ObjectMap();
        internal static readonly ConcurrentDictionary<long, GuidObjectSyncView> Views = new ConcurrentDictionary<long, GuidObjectSyncView>();

        // the connected client views write through
        internal static ISyncClient Client;

        public static Action<GuidObject> notifyObjectAdded;
        public static Action<GuidObject> notifyObjectRemoved;

        public static IGuidObjectSyncView GetView(GuidObject o)
        {
            // Null for a null object or one with no view.
            return o != null && Views.TryGetValue(o.__guid, out var v) ? v : null;
        }

        // waits until the object arrives from the module (null after the timeout)
        public static async Task<GuidObject> waitForGuidObject(long guid, int timeout_ms = 5000)
        {
            // Polls every 10 ms, so the default 5000 ms allows about 500 checks. The object must
            // be both in the map and have a view.
            var until = DateTime.UtcNow.AddMilliseconds(timeout_ms);
            while (true)
            {
                var o = Map.Get(guid);
                if (o != null && Views.ContainsKey(guid)) return o;
                if (DateTime.UtcNow > until) return null;
                await Task.Delay(10);
            }
        }

        // creates the views that are missing and refreshes the bindings of all
        public static void InitializeAllViews()
        {
            // ConcurrentDictionary allows CreateView to add entries during this loop. Views added
            // meanwhile may or may not be visited in the same pass.
            foreach (var v in Views.Values)
            {
                foreach (var c in ObjectMap.Children(v.GetModel()))
                    if (!Views.ContainsKey(c.Object.__guid))
                        CreateView(c.Object, v, c.Field);
                // An empty property name tells the bindings that every property changed.
                v.RaisePropertyChanged(string.Empty);
            }
        }

        // removes every "__guid" from a model's JSON (projects are saved without them)
        public static string CleanJsonFromGuids(string json)
        {
            var token = JToken.Parse(json);
            _remove_guids(token);
            return token.ToString(Formatting.Indented);
        }

        static void _remove_guids(JToken t)
        {
            if (t is JObject o)
            {
                // Removed at every depth, inside arrays too.
                o.Remove("__guid");
                foreach (var p in o.Properties())
                    _remove_guids(p.Value);
            }
            else if (t is JArray a)
            {
                foreach (var i in a)
                    _remove_guids(i);
            }
        }

        // builds the view of a registered object and the views of everything below it
        internal static GuidObjectSyncView CreateView(GuidObject o, object parent, string name)
        {
            var type = o.GetViewType();
            // An object without a view type gets no view, and neither does anything below it.
            if (type == null) return null;
            var v = (GuidObjectSyncView)Activator.CreateInstance(type);
            v._bind(o, parent, name);
            // Replaces any view already held for this guid.
            Views[o.__guid] = v;
            foreach (var c in ObjectMap.Children(o))
                CreateView(c.Object, v, c.Field);
            return v;
        }

        internal static void RemoveViews(List<GuidObject> removed)
        {
            foreach (var o in removed)
                Views.TryRemove(o.__guid, out _);
        }

        internal static void Reset()
        {
            Map.Clear();
            Views.Clear();
        }
    }

    // Runs model and view changes on the UI thread when one is set (inline otherwise)
    public static class Dispatcher
    {
        static Avalonia.Threading.Dispatcher _ui;
        static int _ui_thread_id = -1;

        public static void Set(Avalonia.Threading.Dispatcher ui, int thread_id)
        {
            _ui = ui;
            _ui_thread_id = thread_id;
        }

        public static void Dispatch(Action a)
        {
            // Already on the UI thread, or with no UI thread set, the action runs inline.
            // Otherwise it is queued and this returns at once.
            if (_ui == null || Thread.CurrentThread.ManagedThreadId == _ui_thread_id)
                a();
            else
                _ui.Post(a);
        }

        public static Task DispatchAsync(Action a)
        {
            if (_ui == null || Thread.CurrentThread.ManagedThreadId == _ui_thread_id)
            {
                a();
                return Task.CompletedTask;
            }
            return _ui.InvokeAsync(a).GetTask();
        }

        public static Task DispatchAsync(Func<Task> f)
        {
            if (_ui == null || Thread.CurrentThread.ManagedThreadId == _ui_thread_id)
                return f();
            return _ui.InvokeAsync(f);
        }
    }
}
