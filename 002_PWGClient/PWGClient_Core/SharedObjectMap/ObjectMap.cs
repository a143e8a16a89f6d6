/*
 * Keeps a guid-indexed registry of one shared object graph and applies the wire's field and
 * collection messages to it. Register and Unregister walk each object's public fields through
 * Children, so a whole subtree enters or leaves the map together. Apply finds the owner by guid,
 * reaches the named field by reflection and changes it. It then fills the caller's added and
 * removed lists, which the caller uses to create or drop views and to raise notifications.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Tabula.RPC.Shared;

namespace Tabula.SharedObjectMap
{
    // guid -> object of one model graph, and the field / collection operations of the wire applied to it.
    // Both ends use it: an object keeps the guid it comes with when that is free, else takes the next one.
    public class ObjectMap
    {
        /// <summary>
        /// Keyed by __guid; a guid maps to at most one object, and Register reassigns any guid
        /// already held by a different instance.
        /// </summary>
        public readonly ConcurrentDictionary<long, GuidObject> Objects = new ConcurrentDictionary<long, GuidObject>();
        /// <summary>
        /// Highest guid seen or handed out; fresh guids are taken just above it, e.g. after
        /// registering guids 5 and 2 a new object with guid 0 gets 6.
        /// </summary>
        long _last_guid = 0;

        public GuidObject Get(long guid)
        {
            // Returns null for an unknown guid rather than throwing.
            return Objects.TryGetValue(guid, out var o) ? o : null;
        }

        public void Clear()
        {
            Objects.Clear();
        }

        // adds the object and everything below it; 'added' collects them in order (parents first)
        public void Register(GuidObject o, List<GuidObject> added = null)
        {
            if (o == null) return;
            // A guid of zero or below, or one held by another instance, gets a fresh one: with 3→A
            // in the map, an incoming B carrying 3 becomes last+1; otherwise the guid is kept and
            // _last_guid raised so later fresh guids cannot collide with it.
            if (o.__guid <= 0 || (Objects.TryGetValue(o.__guid, out var other) && other != o))
                o.__guid = Interlocked.Increment(ref _last_guid);
            else if (o.__guid > _last_guid)
                _last_guid = o.__guid;
            // Re-registering the same instance just overwrites its own entry.
            Objects[o.__guid] = o;
            added?.Add(o);
            foreach (var child in Children(o))
                Register(child.Object, added);
        }

        public void Unregister(GuidObject o, List<GuidObject> removed = null)
        {
            if (o == null) return;
            // Removes whatever is stored under the guid, without checking that it is this
            // instance.
            Objects.TryRemove(o.__guid, out _);
            removed?.Add(o);
            foreach (var child in Children(o))
                Unregister(child.Object, removed);
        }

        // the shared objects directly below o: (field name, object)
        public static IEnumerable<(string Field, GuidObject Object)> Children(GuidObject o)
        {
            // Only public instance fields are walked: objects held in properties, or as dictionary
            // values, are not children.
            foreach (var f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var v = f.GetValue(o);
                if (v is GuidObject g)
                    yield return (f.Name, g);
                else if (v is IList list)
                    foreach (var item in list)
                        if (item is GuidObject gi)
                            yield return (f.Name, gi);
            }
        }

        static Type _element_type(Type t, int arg)
        {
            // arg 0 gives a List<T>'s item type, arg 1 a Dictionary<K,V>'s value type; a
            // non-generic collection falls back to object.
            return t.IsGenericType ? t.GetGenericArguments()[arg] : typeof(object);
        }

        // Applies a set / list_* / dict_* message to the graph. For list_add and set of an object,
        // m.value is rewritten with the registered object so it carries its guids onward.
        public void Apply(Message m, List<GuidObject> added, List<GuidObject> removed)
        {
            // An unknown guid or field throws; the client's message handler catches these and
            // drops the message.
            var owner = Get(m.guid);
            if (owner == null)
                throw new KeyNotFoundException($"no object {m.guid}");
            var f = owner.GetType().GetField(m.name, BindingFlags.Public | BindingFlags.Instance);
            if (f == null)
                throw new MissingFieldException(owner.GetType().Name, m.name);

            switch (m.op)
            {
                case "set":
                case "fast":
                    {
                        var old_value = f.GetValue(owner);
                        // A missing value or JSON null clears the field; anything else is
                        // deserialized as a new instance of the field's type.
                        var v = m.value == null || m.value.Type == JTokenType.Null ? null : m.value.ToObject(f.FieldType, Connection.Json);
                        // The replaced object and its whole subtree leave the map, filling
                        // removed.
                        if (old_value is GuidObject og && og != v) Unregister(og, removed);
                        f.SetValue(owner, v);
                        if (v is GuidObject ng)
                        {
                            Register(ng, added);
                            // Re-serialized after Register so the message carries the guids the
                            // map actually gave, which differ from the incoming ones when they
                            // collided.
                            m.value = JToken.FromObject(ng, Connection.Json);
                        }
                        break;
                    }

                case "list_add":
                    {
                        var list = (IList)f.GetValue(owner);
                        if (list == null)
                        {
                            // A null collection is created with the field type's parameterless
                            // constructor before the first add.
                            list = (IList)Activator.CreateInstance(f.FieldType);
                            f.SetValue(owner, list);
                        }
                        var item = m.value.ToObject(_element_type(f.FieldType, 0), Connection.Json);
                        if (item is GuidObject gi)
                            Register(gi, added);
                        list.Add(item);
                        // The index becomes the new item's position, e.g. 2 when the list held two
                        // items.
                        m.index = list.Count - 1;
                        m.value = JToken.FromObject(item, Connection.Json);
                        break;
                    }

                case "list_remove":
                    {
                        var list = (IList)f.GetValue(owner);
                        // m.index must be a valid position in an existing list.
                        var item = list[m.index];
                        list.RemoveAt(m.index);
                        Unregister(item as GuidObject, removed);
                        break;
                    }

                case "list_clear":
                    {
                        var list = (IList)f.GetValue(owner);
                        if (list == null) break;
                        // Each item's subtree is unregistered before the clear; non-shared items
                        // become null and Unregister returns at once.
                        foreach (var item in list)
                            Unregister(item as GuidObject, removed);
                        list.Clear();
                        break;
                    }

                case "dict_add":
                    {
                        var dict = (IDictionary)f.GetValue(owner);
                        if (dict == null)
                        {
                            dict = (IDictionary)Activator.CreateInstance(f.FieldType);
                            f.SetValue(owner, dict);
                        }
                        // Values are stored under the string key without being registered, so a
                        // shared object placed in a dictionary gets no map entry.
                        dict[m.key] = m.value?.ToObject(_element_type(f.FieldType, 1), Connection.Json);
                        break;
                    }

                case "dict_clear":
                    ((IDictionary)f.GetValue(owner))?.Clear();
                    break;

                default:
                    // Any other op, including batch, is rejected here.
                    throw new NotSupportedException(m.op);
            }
        }
    }
}
