/*
 * Links each model object to the scene visual that shows it. A PMView builds its visual from the
 * model in its constructor and subscribes to change notifications of the model's view. Any such
 * change marks the visual dirty, and the scene's next BeforeDraw rebuilds it. When the user moves
 * the visual, the new position is written into the view inside a CommitBegin/CommitEnd bracket.
 * Every bridge registers itself in PMViewExt's locked static list, which answers lookups by model,
 * type, guid or visual; Destroy undoes the subscriptions, the scene hooks and the registration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Tabula.SharedObjectMap;
using Tabula.SKRenderGraph;

namespace Tabula.PMCore
{
    //---------------------------------------------------------------------------------------
    // A bridge between a model object (and its view) and the visual that shows it in an editor's scene
    //---------------------------------------------------------------------------------------
    public interface IPMView
    {
        SKObject Visual { get; }
        GuidObject GetModel();
        object GetView();
        void Destroy();
    }

    //---------------------------------------------------------------------------------------
    // The visual is built from the model, rebuilt (VisualIsDirty) when the view changes,
    // and the user's moves of the visual are written into the view (so they reach the module)
    //---------------------------------------------------------------------------------------
    public abstract class PMView<TModel, TView> : IPMView
        where TModel : GuidObject
        where TView : GuidObjectSyncView
    {
        public SKScene Scene { get; private set; }
        public TModel Model { get; private set; }
        public string Name { get; private set; }
        public SKObject Visual { get; protected set; }

        public TView View => GetView();

        /// <summary>
        /// Starts true, so the first BeforeDraw runs UpdateVisual again after the constructor's own
        /// call. Setting the property to true also asks the scene to refresh; setting it to false
        /// does not.
        /// </summary>
        bool _visual_is_dirty = true;
        public bool VisualIsDirty
        {
            get { return _visual_is_dirty; }
            set { _visual_is_dirty = value; if (value) Scene?.Refresh(); }
        }

        /// <summary>
        /// Holds one undo action for each subscription made by Watch or WatchList; Destroy runs
        /// them all.
        /// </summary>
        readonly List<Action> _unwatch = new List<Action>();

        //---------------------------------------------------------------------------------------
        protected PMView(SKScene scene, TModel model, string name)
        {
            // Scene, Model and Name are set first because overrides of CreateVisual and
            // UpdateVisual read them. Those overrides run inside this base constructor, before any
            // derived constructor body has run.
            Scene = scene;
            Model = model;
            Name = name;

            Visual = CreateVisual();
            if (Visual != null)
            {
                Visual.Name = name;
                Visual.OnMove = _on_visual_moved;
                // The visual takes the model's state before it joins the scene, so it is already
                // in place when added.
                UpdateVisual();
                Scene?.Add(Visual);
            }
            if (Scene != null)
                Scene.BeforeDraw += _before_draw;

            // When there is no view, no subscriptions are made.
            var view = GetView();
            if (view != null)
                WatchView(view);

            PMViewExt.Register(this);
        }

        //---------------------------------------------------------------------------------------
        public GuidObject GetModel() => Model;

        /// <summary>
        /// Null when the model is null, when it has no view, or when its view is not a TView.
        /// </summary>
        public TView GetView() => Model?.getView() as TView;

        object IPMView.GetView() => GetView();

        //---------------------------------------------------------------------------------------
        public void Destroy()
        {
            // Reverses the constructor: unregisters, drops every subscription, unhooks BeforeDraw
            // and removes the visual from the scene.
            PMViewExt.Unregister(this);
            foreach (var u in _unwatch)
                u();
            _unwatch.Clear();
            if (Scene != null)
            {
                Scene.BeforeDraw -= _before_draw;
                if (Visual != null)
                    Scene.Remove(Visual);
            }
        }

        //---------------------------------------------------------------------------------------
        protected virtual SKObject CreateVisual() => null;

        // reads the model into the visual
        protected virtual void UpdateVisual() { }

        // writes the visual (moved by the user) into the view
        protected virtual void WriteBack(TView view) { }

        protected virtual void WatchView(TView view)
        {
            Watch(view);
        }

        //---------------------------------------------------------------------------------------
        // a change of o makes the visual dirty
        protected void Watch(INotifyPropertyChanged o)
        {
            if (o == null)
                return;
            // The handler is kept in a local so that the matching unsubscribe removes this exact
            // delegate.
            PropertyChangedEventHandler h = (s, e) => VisualIsDirty = true;
            o.PropertyChanged += h;
            _unwatch.Add(() => o.PropertyChanged -= h);
        }

        // so does a change of the list or of any item in it
        protected void WatchList<T>(ObservableCollection<T> list) where T : INotifyPropertyChanged
        {
            if (list == null)
                return;
            foreach (var i in list)
                Watch(i);
            // Items added to the list later are watched as they arrive.
            NotifyCollectionChangedEventHandler h = (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (T i in e.NewItems)
                        Watch(i);
                VisualIsDirty = true;
            };
            list.CollectionChanged += h;
            _unwatch.Add(() => list.CollectionChanged -= h);
        }

        //---------------------------------------------------------------------------------------
        void _before_draw()
        {
            // The flag is cleared before UpdateVisual runs, so a change raised during the update
            // marks the visual dirty again for the following draw.
            if (!_visual_is_dirty || Visual == null)
                return;
            _visual_is_dirty = false;
            UpdateVisual();
        }

        void _on_visual_moved(SKObject o)
        {
            var view = GetView();
            if (view == null)
                return;
            // The finally block guarantees CommitEnd follows CommitBegin even when WriteBack
            // throws.
            view.CommitBegin();
            try
            {
                WriteBack(view);
            }
            finally
            {
                view.CommitEnd();
            }
        }
    }

    //---------------------------------------------------------------------------------------
    // The registry of the bridges
    //---------------------------------------------------------------------------------------
    public static class PMViewExt
    {
        /// <summary>
        /// Shared by every bridge type; each access locks on the list itself.
        /// </summary>
        static readonly List<IPMView> _views = new List<IPMView>();

        static PMViewExt()
        {
            // Runs once, before PMViewExt is first used, which is at the latest when the first
            // PMView registers. It lets GuidObjectSyncView ask for a model's visuals, leaving out
            // bridges that have none.
            GuidObjectSyncView.VisualsProvider = m => GetPMViewsFromModel(m).Select(v => v.Visual).Where(v => v != null).ToList();
        }

        internal static void Register(IPMView v)
        {
            lock (_views)
                _views.Add(v);
        }

        internal static void Unregister(IPMView v)
        {
            lock (_views)
                _views.Remove(v);
        }

        //---------------------------------------------------------------------------------------
        public static List<IPMView> GetPMViewsFromModel(this GuidObject o)
        {
            lock (_views)
                return _views.Where(v => v.GetModel() == o).ToList();
        }

        public static List<T> GetPMViewsOfType<T>()
        {
            lock (_views)
                return _views.OfType<T>().ToList();
        }

        public static T GetPMViewOfType<T>(long guid) where T : IPMView
        {
            lock (_views)
                return _views.OfType<T>().FirstOrDefault(v => v.GetModel()?.__guid == guid);
        }

        public static void DestroyAllPMViews()
        {
            List<IPMView> all;
            // The list is copied first because each Destroy calls Unregister, which would
            // otherwise change the list during enumeration.
            lock (_views)
                all = _views.ToList();
            foreach (var v in all)
                v.Destroy();
        }

        // the bridge of a visual (or of the visual a handle belongs to)
        public static IPMView GetPMViewFromVisual(this SKObject visual)
        {
            lock (_views)
                for (var o = visual; o != null; o = o.Parent)
                {
                    var v = _views.FirstOrDefault(x => x.Visual == o);
                    if (v != null)
                        return v;
                }
            return null;
        }
    }
}
