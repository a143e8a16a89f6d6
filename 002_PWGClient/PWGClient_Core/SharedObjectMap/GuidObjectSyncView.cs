using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Tabula.SKRenderGraph;

namespace Tabula.SharedObjectMap
{
    // what the views need from the connected client
    internal interface ISyncClient
    {
        void SendSet(long guid, string name, object value);
        void SendCollection(string op, long guid, string name, int index = 0, string key = null, object value = null);
        Task SendCollectionAsync(string op, long guid, string name, string key, object value, int timeout_ms);
        void CommitBegin();
        void CommitEnd();
        Task<object> CallMethod(long guid, string name, object[] args);
        Task<object> GetProperty(long guid, string name);
    }

    // Base of every view: a model object seen by the UI. Property sets write the model, notify the bindings
    // and reach the module; the module's changes come back through OnRemoteChanged.
    public abstract class GuidObjectSyncView : IGuidObjectSyncView, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until _bind runs, so __Guid, the lists and the module calls need a bound view.
        /// </summary>
        GuidObject _model;
        readonly Dictionary<string, IList> _lists = new Dictionary<string, IList>();
        readonly Dictionary<string, object> _dicts = new Dictionary<string, object>();

        // the PM visual bridges fill this so a view can find its visuals
        public static Func<GuidObject, List<SKObject>> VisualsProvider;

        public event PropertyChangedEventHandler PropertyChanged;

        public long __Guid { get { return _model.__guid; } }
        public object __Parent { get; private set; }
        public string __Field { get; private set; }             // the parent's field holding the model
        public virtual string __Name { get { return __Field; } }

        /// <summary>
        /// CreateView calls this before storing the view. OnBind runs after the model, parent and
        /// field are set, so overrides can read them.
        /// </summary>
        internal void _bind(GuidObject model, object parent, string field)
        {
            _model = model;
            __Parent = parent;
            __Field = field;
            OnBind();
        }

        protected virtual void OnBind() { }

        // a field changed, here or on the module: views raise what depends on it
        protected virtual void OnChanged(string name) { }

        public GuidObject GetModel() { return _model; }
        public object GetParent() { return __Parent; }

        public List<SKObject> GetVisuals()
        {
            // Null when no provider is installed.
            return VisualsProvider?.Invoke(_model);
        }

        // UI state only, not shared
        bool _is_expanded;
        public bool IsExpanded
        {
            get { return _is_expanded; }
            // Raises the binding only. Nothing reaches the module.
            set { if (_is_expanded == value) return; _is_expanded = value; RaisePropertyChanged(nameof(IsExpanded)); }
        }

        // field writes between CommitBegin and CommitEnd reach the module as one batch
        public void CommitBegin() { SharedObjectMap.Client?.CommitBegin(); }
        public void CommitEnd() { SharedObjectMap.Client?.CommitEnd(); }

        // runs a method of the module's object
        public Task<object> CallMethod(string name, params object[] args)
        {
            // A call passing an explicit null array sends an empty argument list.
            return _client().CallMethod(__Guid, name, args ?? new object[0]);
        }

        public Task<object> GetProperty(string name)
        {
            return _client().GetProperty(__Guid, name);
        }

        public void RaisePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        ISyncClient _client()
        {
            // Module calls and collection operations throw when not connected. Set and
            // CommitBegin/CommitEnd skip the send and keep the write local.
            return SharedObjectMap.Client ?? throw new InvalidOperationException("not connected");
        }

        // writes a model field, notifies, and sends it
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // An equal value is a no-op: no binding event, no OnChanged and no send. For reference
            // types without an Equals override, only the same instance counts as equal.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            // The field is written first, so PropertyChanged and OnChanged handlers read the new
            // value. With no client, the write stays local.
            field = value;
            RaisePropertyChanged(name);
            OnChanged(name);
            SharedObjectMap.Client?.SendSet(__Guid, name, value);
            return true;
        }

        // the view of a nested model object
        protected TV Child<TV>(GuidObject o) where TV : class
        {
            return SharedObjectMap.GetView(o) as TV;
        }

        // the views of a model list field, kept in step with it
        protected ObservableCollection<TV> Views<TV>([CallerMemberName] string name = null) where TV : GuidObjectSyncView
        {
            // Built on first read and filled once. After that, OnRemoteChanged keeps it in step.
            // The calling property's name must be a public field of the model.
            if (!_lists.TryGetValue(name, out var coll))
            {
                coll = new ObservableCollection<TV>();
                _lists[name] = coll;
                _resync(name);
            }
            return (ObservableCollection<TV>)coll;
        }

        void _resync(string name)
        {
            var coll = _lists[name];
            // GetField returns null when the model has no public field of this name, and GetValue
            // on it then throws.
            var list = _model.GetType().GetField(name).GetValue(_model) as IList;
            var wanted = new List<object>();
            if (list != null)
                foreach (GuidObject o in list)
                {
                    // Objects with no view type give null and are left out of the collection.
                    var v = SharedObjectMap.GetView(o) ?? SharedObjectMap.CreateView(o, this, name);
                    if (v != null) wanted.Add(v);
                }
            // Backwards, so the indexes still to visit stay valid after a RemoveAt.
            for (int i = coll.Count - 1; i >= 0; i--)
                if (!wanted.Contains(coll[i])) coll.RemoveAt(i);
            // After this pass coll holds wanted in order. For example, coll [A,B,C] and wanted
            // [C,A]: B is removed, then C is moved to index 0, giving [C,A]. A moved view raises a
            // remove and an add, not a move.
            for (int i = 0; i < wanted.Count; i++)
            {
                if (i < coll.Count && coll[i] == wanted[i]) continue;
                if (coll.Contains(wanted[i])) coll.Remove(wanted[i]);
                coll.Insert(i, wanted[i]);
            }
        }

        // the entries of a model dictionary field, as views
        protected Dictionary<string, TE> Entries<TE>([CallerMemberName] string name = null) where TE : DictionaryEntryView, new()
        {
            // Built once and cached until OnRemoteChanged drops it. Entries are snapshots of the
            // values at that time. Keys must be strings, or the cast throws.
            if (!_dicts.TryGetValue(name, out var d))
            {
                var entries = new Dictionary<string, TE>();
                if (_model.GetType().GetField(name).GetValue(_model) is IDictionary dict)
                    foreach (DictionaryEntry kv in dict)
                        entries[(string)kv.Key] = new TE() { __Parent = this, __Name = (string)kv.Key, __Value = kv.Value };
                _dicts[name] = d = entries;
            }
            return (Dictionary<string, TE>)d;
        }

        // per-list x_Add / x_Remove / x_Clear and per-dictionary x_AddAsync / x_ClearAsync of the views call these;
        // a list change shows here when it returns, a dictionary change when the module sends it back
        protected void ListAdd(string name, GuidObject item) { _client().SendCollection("list_add", __Guid, name, value: item); }
        protected void ListRemove(string name, int index) { _client().SendCollection("list_remove", __Guid, name, index); }
        protected void ListClear(string name) { _client().SendCollection("list_clear", __Guid, name); }
        protected Task DictAddAsync(string name, string key, object value, int timeout_ms) { return _client().SendCollectionAsync("dict_add", __Guid, name, key, value, timeout_ms); }
        protected Task DictClearAsync(string name, int timeout_ms) { return _client().SendCollectionAsync("dict_clear", __Guid, name, null, null, timeout_ms); }

        // removes this object from the list that holds it
        protected void RemoveFromParent()
        {
            // No-op unless the parent is a view whose field is a list holding this model. The
            // index is read from the parent's model list at the time of the call.
            if (__Parent is GuidObjectSyncView p && p._model.GetType().GetField(__Field)?.GetValue(p._model) is IList list)
            {
                int index = list.IndexOf(_model);
                if (index >= 0) p.ListRemove(__Field, index);
            }
        }

        // a field changed on the module (the model is already updated)
        internal virtual void OnRemoteChanged(string name)
        {
            // Only lists already read through Views are resynced. Others are built fresh on their
            // first read.
            if (_lists.ContainsKey(name)) _resync(name);
            // Drops the cached entries so the next Entries call rebuilds them from the model.
            _dicts.Remove(name);
            RaisePropertyChanged(name);
            OnChanged(name);
        }
    }

    public abstract class GuidObjectSyncView<TModel> : GuidObjectSyncView where TModel : GuidObject
    {
        public TModel Model { get { return (TModel)GetModel(); } }
    }

    // an entry of a dictionary field (its values are plain values, not shared objects)
    public class DictionaryEntryView
    {
        public object __Parent;
        public string __Name;
        public object __Value;
    }
}
