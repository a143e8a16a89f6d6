/*
 * Lock-guarded registry of ICE sessions indexed by remote endpoint, local username fragment and
 * remote username fragment, plus an insertion-ordered list. AddSession fills all three maps and
 * the list, and RemoveSession clears every entry pointing at a session. Lookups, ForEach and
 * GetNextActiveSession share threadLock, and the round-robin cursor lastSessionIndex persists
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DraraNor;

namespace DraraNor.Ice
{
    public class SessionList
    {
        private object threadLock = new object();
        private Dictionary<IPEndPoint, Session> sessionByEndPoint = new Dictionary<IPEndPoint, Session>();
        private Dictionary<string, Session> sessionByLocalUsername = new Dictionary<string, Session>();
        private Dictionary<string, Session> sessionByRemoteUsername = new Dictionary<string, Session>();
        private List<Session> sessions = new List<Session>();
        /// <summary>
        /// Round-robin cursor into sessions. It may point past the end after removals, and
        /// GetNextActiveSession wraps it back to zero.
        /// </summary>
        private int lastSessionIndex = 0;

        public Session GetSessionByEndPoint(IPEndPoint endPoint)
        {
            Session s = null;

            lock (threadLock)
            {
                sessionByEndPoint.TryGetValue(endPoint, out s);
            }

            return s;
        }

        public Session GetSessionByLocalUsername(string localUsernameFragment)
        {
            Session s = null;

            lock (threadLock)
            {
                sessionByLocalUsername.TryGetValue(localUsernameFragment, out s);
            }


            return s;
        }

        public Session GetSessionByRemoteUsername(string remoteUsernameFragment)
        {
            Session s = null;

            lock (threadLock)
            {
                sessionByRemoteUsername.TryGetValue(remoteUsernameFragment, out s);
            }

            return s;
        }

        /// <summary>
        /// Takes no lock itself; AddSession calls it while holding threadLock. A null or empty
        /// fragment is skipped, and an existing key is overwritten by the newer session.
        /// </summary>
        public void RegisterRemoteUsername(Session s)
        {
            if (s.remoteUsernameFragment != "" && s.remoteUsernameFragment != null)
            {
                sessionByRemoteUsername[s.remoteUsernameFragment] = s;
            }
        }

        public void AddSession(Session s, IPEndPoint remoteEndPoint)
        {
            lock (threadLock)
            {
                // Indexer assignment replaces any earlier session under the same endpoint or
                // username, so the latest registration wins.
                sessionByEndPoint[remoteEndPoint] = s;
                sessionByLocalUsername[s.localUsernameFragment.ToString()] = s;
                RegisterRemoteUsername(s);

                // A repeated session still has its map entries updated above, so it can end up
                // under several endpoints. Only the list is kept free of duplicates.
                if (sessions.Contains(s) == false)
                {
                    sessions.Add(s);
                }
                else
                {
                    Logger.Log("Adding the same session twice. That's probably not good", Logger.Level.Error);
                }
            }
        }

        public void RemoveSession(IPEndPoint sessionEndPoint)
        {
            Session s;

            lock (threadLock)
            {
                // The indexer throws KeyNotFoundException for an unknown endpoint. A session that
                // is found is then removed from every index by the overload.
                s = sessionByEndPoint[sessionEndPoint];
            }

            RemoveSession(s);
        }

        // Super inefficient to iterate through all entries in all dictionaries
        public void RemoveSession(Session s)
        {
            lock (threadLock)
            {
                // Matches are copied with ToArray before removal, because removing from a
                // Dictionary while enumerating it throws InvalidOperationException.
                var removeBySessionEndpoint = sessionByEndPoint.Where(kv => kv.Value == s).ToArray();
                foreach (var r in removeBySessionEndpoint)
                    sessionByEndPoint.Remove(r.Key);
                
                var removeBySessionLocalUsername = sessionByLocalUsername.Where(kv => kv.Value == s).ToArray();
                foreach (var r in removeBySessionLocalUsername)
                    sessionByLocalUsername.Remove(r.Key);

                var removeBySessionRemoteUsername = sessionByRemoteUsername.Where(kv => kv.Value == s).ToArray();
                foreach (var r in removeBySessionRemoteUsername)
                    sessionByRemoteUsername.Remove(r.Key);

                sessions.Remove(s);
            }
        }

        public void ForEach(Action<Session> callback)
        {
            lock (threadLock)
            {
                // The callback runs while threadLock is held, so other threads' calls into this
                // list wait until ForEach finishes.
                for (int i = 0; i < sessions.Count; i++)
                {
                    callback(sessions[i]);
                }
            }
        }

        
        public Session GetNextActiveSession()
        {
            lock (threadLock)
            {
                if (lastSessionIndex >= sessions.Count) lastSessionIndex = 0;
                // Scans at most sessions.Count entries, starting at the cursor. Example: with
                // three sessions, cursor 1, session 1 not RUNNING and session 2 RUNNING, session 1
                // is skipped and session 2 is returned. The cursor then wraps to 0 for the next
                // call.
                for (int i = 0; i < sessions.Count; i++)
                {
                    Session s = sessions[lastSessionIndex];
                    lastSessionIndex++;
                    if (lastSessionIndex >= sessions.Count) lastSessionIndex = 0;


                    if (s != null && s.state == Session.State.RUNNING)
                    {
                        return s;
                    }
                }
            }

            // Reached when the list is empty or no session is RUNNING.
            return null;
        }
    }
}
