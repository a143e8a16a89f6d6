/*
 * Connects the editor to a running module over TCP, loads the module's live model into the shared
 * map and keeps both sides in step. Incoming messages run through Dispatcher: a reply completes
 * its pending request, and any other message goes through ObjectMap.Apply, after which views are
 * created or dropped and add and remove notifications raised. Outgoing field sets are sent at
 * once, or held between CommitBegin and CommitEnd and sent together as one batch. Collection
 * changes apply locally first and send the held batch ahead of themselves. Closing the current
 * connection clears the model, the views and the shared map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Tabula.RPC.Shared;

namespace Tabula.SharedObjectMap
{
    // Base of the module's RPC interface (PMCore_Client): typed calls over the client's connection
    public class RpcClient
    {
        /// <summary>
        /// Set by Connect and cleared when that connection closes; Call throws IOException while it
        /// is null.
        /// </summary>
        internal Connection Connection;

        protected async Task<T> Call<T>(string name, params object[] args)
        {
            var reply = await Call(name, args);
            // A missing or JSON-null result gives default(T), e.g. 0 for int.
            return reply.value == null || reply.value.Type == JTokenType.Null ? default : reply.value.ToObject<T>(Connection.Json);
        }

        protected Task<Message> Call(string name, params object[] args)
        {
            var c = Connection ?? throw new IOException("not connected");
            // Request numbers the message and waits for the reply, throwing on an error reply or
            // after its 10-second default timeout.
            return c.Request(new Message() { op = "call", name = name, args = _args(args) });
        }

        internal static JArray _args(object[] args)
        {
            var a = new JArray();
            // A null args array counts as no arguments; null elements become JSON nulls.
            foreach (var o in args ?? new object[0])
                a.Add(o == null ? JValue.CreateNull() : JToken.FromObject(o, Connection.Json));
            return a;
        }
    }

    // The editor's connection to a running module: receives its model, builds the views over it,
    // sends the views' changes and applies the module's.
    public class SharedObjectMap_Client<TModel, TView, TClient> : ISyncClient
        where TModel : GuidObject
        where TView : GuidObjectSyncView
        where TClient : RpcClient, new()
    {
        /// <summary>
        /// Its Connection is the same object as _conn from Connect onwards.
        /// </summary>
        public TClient Client = new TClient();
        public TModel Model;
        public TView View;

        public Action<bool> OnConnectionChanged;
        public Action OnModelCleared;

        Connection _conn;
        /// <summary>
        /// Nesting depth of CommitBegin and CommitEnd; while above zero, sets collect in _batch.
        /// </summary>
        int _commit_level = 0;
        List<Message> _batch = new List<Message>();

        public bool IsConnected { get { return _conn != null && _conn.IsConnected; } }

        // > 0 connected, <= 0 failed
        public async Task<int> Connect(ConnectionInfo info, CancellationToken token)
        {
            var tcp = new TcpClient();
            try
            {
                // A refused or cancelled connect lands in the catch, since the token's
                // cancellation exception is caught too.
                await tcp.ConnectAsync(info.server_address, info.rpc_port, token);
            }
            catch (Exception)
            {
                tcp.Dispose();
                return -1;
            }

            var conn = new Connection(tcp);
            // The handlers capture this connection so _on_closed can ignore the close of one that
            // has been replaced.
            conn.OnMessage = (m) => Dispatcher.Dispatch(() => _on_message(conn, m));
            conn.OnClosed = () => Dispatcher.Dispatch(() => _on_closed(conn));
            _conn = conn;
            Client.Connection = conn;
            // Views write through the map's Client, so this instance becomes the target of their
            // changes.
            SharedObjectMap.Client = this;
            // Started only after the handlers are in place, so no message arrives without one.
            conn.Start();
            OnConnectionChanged?.Invoke(true);
            return 1;
        }

        public Task Disconnect()
        {
            _conn?.Close();
            return Task.CompletedTask;
        }

        // receives the module's model and builds its views; notify: raise notifyObjectAdded for every object
        public async Task ReceiveModel(bool wait_views, bool notify, Action<TModel> on_model)
        {
            // Kept in fields because the model is loaded when the "live" reply is handled in
            // _on_message, not after the await.
            _on_model = on_model;
            _notify_model = notify;
            // Returns once _on_message has loaded the model and completed the reply; a load
            // failure becomes the reply's error, so this await throws.
            await _conn.Request(new Message() { op = "model", name = "live" });
        }

        Action<TModel> _on_model;
        bool _notify_model;

        // the live model is loaded in order with the module's changes, before its request completes
        void _load_model(Message reply)
        {
            // Earlier objects and views are dropped so guids from a previous model cannot collide.
            SharedObjectMap.Reset();
            var model = reply.value.ToObject<TModel>(Connection.Json);
            var added = new List<GuidObject>();
            // With the map just cleared, the model keeps its guids except for values of zero or
            // below and duplicates.
            SharedObjectMap.Map.Register(model, added);
            Model = model;
            // View is null when the model has no view type, since CreateView then returns null.
            View = (TView)SharedObjectMap.CreateView(model, null, null);
            _on_model?.Invoke(model);
            if (_notify_model)
                foreach (var o in added)
                    SharedObjectMap.notifyObjectAdded?.Invoke(o);
        }

        // a copy of the module's model, not shared
        public async Task<TModel> DownloadModel(bool unused)
        {
            // Without the name "live" the reply is only completed, not loaded, so the copy is
            // never registered or given views.
            var reply = await _conn.Request(new Message() { op = "model" });
            return reply.value.ToObject<TModel>(Connection.Json);
        }

        // writes the fields directly on the module; the editor's objects are updated without notifications
        public void SyncGuidObjectsDirectWithoutNotify(List<GuidObjectFastUpdate> updates, bool reliable)
        {
            var batch = new JArray();
            foreach (var u in updates)
            {
                var m = new Message() { op = "fast", guid = u.guid, name = u.name, value = u.value == null ? JValue.CreateNull() : JToken.FromObject(u.value, Connection.Json) };
                // Applied with throwaway lists, so no views or notifications change; an update
                // that cannot be applied here still goes to the module.
                try { SharedObjectMap.Map.Apply(m, new List<GuidObject>(), new List<GuidObject>()); } catch { }
                batch.Add(JToken.FromObject(m, Connection.Json));
            }
            // All updates leave as a single batch message.
            _send(new Message() { op = "batch", value = batch });
        }

        void _send(Message m)
        {
            try
            {
                // With no connection nothing is sent; Send throws IOException on a closed or
                // failed connection.
                _conn?.Send(m);
            }
            catch (IOException)
            {
                // the disconnection is reported by OnConnectionChanged
            }
        }

        void ISyncClient.SendSet(long guid, string name, object value)
        {
            var m = new Message() { op = "set", guid = guid, name = name, value = value == null ? JValue.CreateNull() : JToken.FromObject(value, Connection.Json) };
            if (_commit_level > 0)
                _batch.Add(m);
            else
                _send(m);
        }

        void ISyncClient.CommitBegin()
        {
            _commit_level++;
        }

        void ISyncClient.CommitEnd()
        {
            // A CommitEnd with no open commit does nothing, and only the outermost one sends:
            // Begin, Begin, End leaves level 1; the next End reaches 0 and sends.
            if (_commit_level == 0 || --_commit_level > 0) return;
            _send_batch();
        }

        void _send_batch()
        {
            var batch = new JArray(_batch.Select(m => JToken.FromObject(m, Connection.Json)));
            _batch.Clear();
            // An empty batch sends nothing.
            if (batch.Count > 0)
                _send(new Message() { op = "batch", value = batch });
        }

        // applied here at once (a new object takes its guids here, the module keeps them), then sent
        void ISyncClient.SendCollection(string op, long guid, string name, int index, string key, object value)
        {
            var m = new Message() { op = op, guid = guid, name = name, index = index, key = key, value = value == null ? null : JToken.FromObject(value, Connection.Json) };
            // If the local apply throws, nothing is sent.
            _apply(m);
            _send_batch();   // the sets batched before it go first
            _send(m);
        }

        async Task ISyncClient.SendCollectionAsync(string op, long guid, string name, string key, object value, int timeout_ms)
        {
            // Nothing is applied locally; the call only waits up to timeout_ms for the module's
            // reply and throws on an error reply.
            await _conn.Request(new Message() { op = op, guid = guid, name = name, key = key, value = value == null ? JValue.CreateNull() : JToken.FromObject(value, Connection.Json) }, timeout_ms);
        }

        async Task<object> ISyncClient.CallMethod(long guid, string name, object[] args)
        {
            var reply = await _conn.Request(new Message() { op = "method", guid = guid, name = name, args = RpcClient._args(args) });
            // Deserialized as object, so JSON objects and arrays come back as Newtonsoft tokens
            // and plain values as primitives.
            return reply.value?.ToObject<object>(Connection.Json);
        }

        async Task<object> ISyncClient.GetProperty(long guid, string name)
        {
            var reply = await _conn.Request(new Message() { op = "property", guid = guid, name = name });
            return reply.value?.ToObject<object>(Connection.Json);
        }

        // everything from the module, in order, on the UI thread
        void _on_message(Connection conn, Message m)
        {
            try
            {
                if (m.op == "reply")
                {
                    try
                    {
                        // The model is loaded before Complete, so the caller awaiting ReceiveModel
                        // already finds Model and View set.
                        if (m.name == "live" && m.error == null)
                            _load_model(m);
                    }
                    catch (Exception ex)
                    {
                        // The failure text goes into the reply, making the waiting Request throw
                        // with it.
                        m.error = "cannot load the model: " + ex.Message;
                    }
                    conn.Complete(m);
                }
                else if (m.op == "batch")
                    foreach (var sub in m.value)
                        _apply(sub.ToObject<Message>(Connection.Json));
                else
                    _apply(m);
            }
            catch (Exception)
            {
                // a change for an object the editor does not have (yet): the model download carries it
            }
        }

        void _apply(Message m)
        {
            // The owner's view is found before Apply, so new objects' views attach under it.
            var owner_view = SharedObjectMap.Views.TryGetValue(m.guid, out var v) ? v : null;
            var added = new List<GuidObject>();
            var removed = new List<GuidObject>();
            SharedObjectMap.Map.Apply(m, added, removed);
            SharedObjectMap.RemoveViews(removed);
            // Only added[0], the topmost new object, gets a view here; CreateView builds its
            // children's views itself.
            if (added.Count > 0 && owner_view != null)
                SharedObjectMap.CreateView(added[0], owner_view, m.name);
            // Fast updates change the model without telling the owner's view.
            if (m.op != "fast")
                owner_view?.OnRemoteChanged(m.name);
            // Removals are reported before additions.
            foreach (var o in removed)
                SharedObjectMap.notifyObjectRemoved?.Invoke(o);
            foreach (var o in added)
                SharedObjectMap.notifyObjectAdded?.Invoke(o);
        }

        void _on_closed(Connection conn)
        {
            // Closes of a replaced connection are ignored so they cannot clear the current model.
            if (conn != _conn) return;
            if (SharedObjectMap.Client == this)
                SharedObjectMap.Client = null;
            Client.Connection = null;
            Model = null;
            View = null;
            // The map and views are cleared before OnConnectionChanged(false) and then
            // OnModelCleared are raised.
            SharedObjectMap.Reset();
            OnConnectionChanged?.Invoke(false);
            OnModelCleared?.Invoke();
        }
    }
}
