/*
 * Marshals work onto one owner thread: the thread that constructs the queue becomes its owner,
 * other threads post delegates through Enqueue or through wrappers made by CreateActionWrapper,
 * and the owner runs them in posting order when it calls Update. Wrapper creation and Update both
 * throw off the owner thread, and wrappers check their argument types with Validate when they are
 * created.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DraraNor.Stun;
using DraraNor.Ice;

namespace DraraNor
{
	public class ActionQueue
	{
		/// <summary>
		/// Captured once in the constructor; every owner-thread check compares against it.
		/// </summary>
		private int ownerThreadID;

		public ActionQueue()
		{
			ownerThreadID = Thread.CurrentThread.ManagedThreadId;
		}

		public void Update()
		{
			CheckIfOwnerThread();

			// The count is taken once, so actions posted while this loop runs, including by the
			// actions themselves, wait for the next Update.
			int actionCount = 0;
			lock (actions)
			{
				actionCount = actions.Count;
			}

			while (actionCount != 0)
			{
				Action action = null;
				lock (actions)
				{
					action = actions.Dequeue();
				}
				// Runs outside the lock so other threads can keep enqueueing; if it throws, the
				// rest stay queued for the next Update.
				action();
				actionCount--;
			}
		}

		public void Enqueue(Action action)
		{
			if (action == null) return;
			lock (actions)
			{
				actions.Enqueue(action);
			}
		}

		private Queue<Action> actions = new Queue<Action>();

		public Action CreateActionWrapper(Action action)
		{
			if (action == null) return null;

			CheckIfOwnerThread();
			// The returned delegate may be called from any thread; it only posts the call, which
			// later runs inside Update.
			return () => Enqueue(action);
		}

		public Action<T1> CreateActionWrapper<T1>(Action<T1> action)
		{
			if (action == null) return null;

			CheckIfOwnerThread();
			Validate(typeof(T1));
			return x =>
			{
				Enqueue(() =>
				{
					action(x);
				});
			};
		}

		public Action<T1, T2> CreateActionWrapper<T1, T2>(Action<T1, T2> action)
		{
			if (action == null) return null;

			CheckIfOwnerThread();
			Validate(typeof(T1));
			Validate(typeof(T2));
			return (x, y) =>
			{
				Enqueue(() =>
				{
					action(x, y);
				});
			};
		}

		public Action<T1, T2, T3> CreateActionWrapper<T1, T2, T3>(Action<T1, T2, T3> action)
		{
			if (action == null) return null;

			CheckIfOwnerThread();
			Validate(typeof(T1));
			Validate(typeof(T2));
			Validate(typeof(T3));
			return (x, y, z) =>
			{
				Enqueue(() =>
				{
					action(x, y, z);
				});
			};
		}

		public Action<T1, T2, T3, T4> CreateActionWrapper<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action)
		{
			if (action == null) return null;

			CheckIfOwnerThread();
			Validate(typeof(T1));
			Validate(typeof(T2));
			Validate(typeof(T3));
			Validate(typeof(T4));
			return (x, y, z, w) =>
			{
				Enqueue(() =>
				{
					action(x, y, z, w);
				});
			};
		}

		/// <summary>
		/// Checks the declared type parameter given by the wrappers, not the runtime type of an
		/// argument; any other reference type throws.
		/// </summary>
		public void Validate(Type type)
		{
			// value types are fine
			if (type == typeof(string)) return;
			if (type.IsValueType) return;
			if (type == typeof(Message)) return;
			if (type.IsSubclassOf(typeof(Message))) return;
			if (type == typeof(CandidatePair)) return;
			if (type == typeof(List<CandidatePair>)) return;
			if (type == typeof(Transaction<Message>)) return;
			if (type.IsSubclassOf(typeof(Transaction<Message>))) return;

			throw new Exception("Only Value Type and specific thread safe types can be passed between threads: " + type.ToString());
		}

		public void CheckIfOwnerThread()
		{
			if (Thread.CurrentThread.ManagedThreadId == ownerThreadID) return;
			throw new Exception("Can only Enqueue on the owner thread.");
		}
	}
}
