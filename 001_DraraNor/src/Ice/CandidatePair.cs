/*
 * Pairs a local and a remote candidate under one Session, tracking a check state that starts at
 * FROZEN along with nomination flags. The Priority getter is recomputed on every read from the
 * session's controlling role, so it follows any change of role.
 */
using System;
using DraraNor.Stun;

namespace DraraNor.Ice
{
    public class CandidatePair
    {
        public enum State
        {
            FROZEN = 0,
            WAITING,
            IN_PROGRESS,
            SUCCEEDED,
            FAILED
        }

        public Candidate localCandidate;
        public Candidate remoteCandidate;

        /// <summary>
        /// G is the controlling side's candidate priority and D the controlled side's; the result
        /// is 2^32 * min + 2 * max + (G &gt; D ? 1 : 0). Example: G = 100, D = 50 gives 50 *
        /// 4294967296 + 200 + 1 = 214748365001.
        /// </summary>
        public ulong Priority
        {
            get
            {
                uint g, d;
                if (session.isControlling) //> We is controlling
                {
                    g = localCandidate.priority;
                    d = remoteCandidate.priority;
                }
                else
                {
                    g = remoteCandidate.priority;
                    d = localCandidate.priority;
                }

                return ((ulong)Math.Min(g, d) << 32)
                               + 2 * (ulong)Math.Max(g, d) + (g > d ? 1UL : 0UL);
            }
        }

        public CandidatePair.State state = CandidatePair.State.FROZEN;
        public bool isNominated = false;
        public bool isPreNominated = false;
        public Session session;

        public CandidatePair(Candidate local, Candidate remote, Session session)
        {
            // Priority reads session.isControlling, so a null session is rejected here instead of
            // failing later.
            if (session == null) throw new Exception("Session can not be null");

            localCandidate = local;
            remoteCandidate = remote;
            this.session = session;
        }

        public string ToString(bool includePriority)
        {
            var s = localCandidate.ToString(includePriority) + " => " + remoteCandidate.ToString(includePriority);

            if (!includePriority) return s;

            return s + " [" + Priority.ToString() + "]";
        }

        public override string ToString()
        {
            return localCandidate.ToString() + " => " + remoteCandidate.ToString();
        }
    }
}
