using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tabula.RPC.Shared
{
    // A direct field write (drags): applied on the module without the usual notifications
    public class GuidObjectFastUpdate
    {
        public long guid;
        public string name;
        public object value;

        public GuidObjectFastUpdate() { }
        public GuidObjectFastUpdate(long guid, string name, object value)
        {
            this.guid = guid;
            this.name = name;
            this.value = value;
        }
    }

    // One message of the wire, both directions.
    // op: call (RPC), method / property (on a shared object), model, set, batch, fast,
    //     list_add, list_remove, list_clear, dict_add, dict_clear, reply
    public class Message
    {
        public long id;         // request id, echoed by the reply (0 = no reply wanted)
        public string op;
        public long guid;       // target object
        public string name;     // RPC, method, property or field name
        public string key;      // dictionary key
        public int index;       // list index
        public JToken value;    // field value, item, or the reply's result
        public JArray args;
        public string error;    // set on failed replies
    }

    // Length-prefixed JSON over a TCP stream: 4 bytes little-endian length, then UTF-8 JSON
    public class Connection
    {
        public static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.None,
            DateParseHandling = DateParseHandling.None
        });

        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        readonly object _write_lock = new object();
        readonly ConcurrentDictionary<long, TaskCompletionSource<Message>> _pending = new ConcurrentDictionary<long, TaskCompletionSource<Message>>();
        long _next_id = 0;
        int _closed = 0;

        public Action<Message> OnMessage;   // everything that arrives, replies included
        public Action OnClosed;

        public long MessagesSent, MessagesReceived;

        public bool IsConnected { get { return _closed == 0; } }

        public Connection(TcpClient tcp)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
        }

        public void Start()
        {
            Task.Run(_receive_loop);
        }

        public void Send(Message m)
        {
            if (!IsConnected)
                throw new IOException("not connected");

            var bytes = Encoding.UTF8.GetBytes(JToken.FromObject(m, Json).ToString(Formatting.None));
            try
            {
                lock (_write_lock)
                {
                    _stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    _stream.Write(bytes, 0, bytes.Length);
                }
                Interlocked.Increment(ref MessagesSent);
            }
            catch (Exception ex)
            {
                Close();
                throw new IOException("connection lost", ex);
            }
        }

        // sends a request and waits for its reply; throws on error replies, timeouts and lost connections
        public async Task<Message> Request(Message m, int timeout_ms = 10000)
        {
            m.id = Interlocked.Increment(ref _next_id);
            var tcs = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[m.id] = tcs;
            try
            {
                Send(m);
                if (await Task.WhenAny(tcs.Task, Task.Delay(timeout_ms)) != tcs.Task)
                    throw new TimeoutException($"no reply to {m.op} {m.name}");
                var reply = await tcs.Task;
                if (reply.error != null)
                    throw new Exception(reply.error);
                return reply;
            }
            finally
            {
                _pending.TryRemove(m.id, out _);
            }
        }

        // completes the request a reply answers
        public void Complete(Message reply)
        {
            if (_pending.TryGetValue(reply.id, out var tcs))
                tcs.TrySetResult(reply);
        }

        public void Reply(Message request, JToken result, string error = null)
        {
            if (request.id == 0) return;
            Send(new Message() { op = "reply", id = request.id, name = request.name, value = result, error = error });
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1) return;
            try { _tcp.Close(); } catch { }
            foreach (var tcs in _pending.Values)
                tcs.TrySetException(new IOException("connection closed"));
            OnClosed?.Invoke();
        }

        async Task _receive_loop()
        {
            var header = new byte[4];
            try
            {
                while (IsConnected)
                {
                    await _stream.ReadExactlyAsync(header, 0, 4);
                    var body = new byte[BitConverter.ToInt32(header, 0)];
                    await _stream.ReadExactlyAsync(body, 0, body.Length);
                    Interlocked.Increment(ref MessagesReceived);
                    var m = Json.Deserialize<Message>(new JsonTextReader(new StringReader(Encoding.UTF8.GetString(body))));
                    OnMessage?.Invoke(m);
                }
            }
            catch (Exception)
            {
            }
            Close();
        }
    }
}
