using DraraNor.Stun;
using DraraNor.Turn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;

namespace DraraNor
{
    /// <summary>
    /// Pings a list of addresses and provides a callback once complete with the address with the
    /// lowest latency value available.
    /// </summary>
    class StunPinger
    {
        /// <summary>
        /// Set once by AllPingsDone. Later ping callbacks return early.
        /// </summary>
        public bool isDonePinging { get; private set; } = false;
        private Stopwatch timeSinceFinalPingSent = new Stopwatch();
        private int completedPingCount = 0;
        private int expectedPingCount = 0;
        /// <summary>
        /// A double starting at long.MaxValue, so any average is smaller. If no RTT is recorded,
        /// the callback gets a null endpoint.
        /// </summary>
        private double shortestRTT = long.MaxValue;
        private IPEndPoint shortestRTTEndPoint;

        // List of ping controllers, one for each address
        private List<Controller> pingStunners = new List<Controller>();

        // Lock to avoid race condition with adding and removing from the list
        private object lockOb = new object();

        Action<IPEndPoint, long> onDonePinging;

        Random random = new Random();

        /// <summary>
        /// Milliseconds between rounds of pings.
        /// </summary>
        private const int DELAY_BETWEEN_PING_REQUESTS = 5;
        private const int PINGS_PER_ADDRESS = 1;

        Dictionary<IPEndPoint, List<long>> rtts = new Dictionary<IPEndPoint, List<long>>();

        public StunPinger(List<IPEndPoint> addresses, Action<IPEndPoint, long> onDonePinging, int delayBeforeStarting)
        {
            this.onDonePinging = onDonePinging;

            // If there are no addresses just run the callback, otherwise nothing will happen
            if (addresses == null || addresses.Count == 0)
            {
                // Runs synchronously inside the constructor, before the caller holds the object.
                AllPingsDone();
                return;
            }

            // Start the pings
            expectedPingCount = addresses.Count;
            // A background thread, so the constructor does not block for delayBeforeStarting.
            new Thread(() =>
            {
                // give the network time to resume after restoring the connection
                Thread.Sleep(delayBeforeStarting);

                // send the ping requests to the addresses
                for (int i = 0; i < PINGS_PER_ADDRESS; i++)
                {
                    foreach (var address in addresses)
                    {
                        SendPing(address);
                    }
                    Thread.Sleep(DELAY_BETWEEN_PING_REQUESTS);
                }

                lock (lockOb)
                {
                    timeSinceFinalPingSent.Start();
                }
            }).Start();
        }

        private void SendPing(IPEndPoint address)
        {
            // Give each controller its own port to send on just for good measure, other libraries seem to do this to avoid friendly fire style issues
            ControllerConfig controllerConfig = new ControllerConfig()
            {
                stunServerEndPoint = address,
                defaultRetransmissionTimeout = 1000, // had more luck with more ambitious ping timeouts, should be quick enough
                maxRetransmissionCount = 0, // 0 retransmits is better for monitoring pings, they will be lost to packet loss but monitoring from server can be fixed with excess re-pings
                suppressOutput = true
            };
            // Each ping gets its own controller. OnPingComplete disposes it.
            Controller pingStunner = new Controller(controllerConfig, null, null);
            pingStunner.AddExtension(new TurnExtension(null));
            lock (lockOb) pingStunners.Add(pingStunner);

            // Send an allocate request, the expected 401 response is used to measure the round trip time
            var request = pingStunner.GetExtension<TurnExtension>().ConstructAllocateRequest(null, 60, null);
            // The same handler is used for success and failure, so every ping counts toward
            // completion exactly once.
            pingStunner.Send(request, address,
                pingStunner.localEndPoint,
                null,
                (t) => OnPingComplete(t, pingStunner),
                (t) => OnPingComplete(t, pingStunner),
                -1,
                -1);
        }

        private void OnPingComplete(Transaction<Message> transaction, Controller pingStunner)
        {
            // Latencies are keyed by the request destination, which is the pinged address.
            var address = transaction.RequestDestination;

            // No reason to keep the controller around after we are done with it
            lock (lockOb)
            {
                pingStunners.Remove(pingStunner);
                pingStunner.Dispose();
            }

            if (isDonePinging)
            {
                return;
            }

            // Record RTT if this request is a 401 response, which is what we are expecting
            if (transaction.IsComplete && transaction.Response != null && transaction.Response.GetErrorCode().errorCode == 401)
            {
                // Stopped at Complete, so this is the request-to-response time.
                var rtt = transaction.RoundTripTime();

                // Track the amount of round trip time this server has taken so far
                lock (lockOb)
                {
                    if (!rtts.TryGetValue(address, out List<long> latencies))
                    {
                        latencies = new List<long>();
                        rtts[address] = latencies;
                    }

                    latencies.Add(rtt);
                }
            }

            // Record meta stats
            lock (lockOb)
            {
                // Counted under lockOb, so exactly one callback sees the count reach
                // expectedPingCount.
                completedPingCount++;

                // If we have received callbacks from all of our servers, we are done
                if (completedPingCount == expectedPingCount)
                {
                    // Runs while holding lockOb, so onDonePinging also runs under that lock.
                    AllPingsDone();
                }
            }
        }

        private void AllPingsDone()
        {
            if (isDonePinging)
            {
                return;
            }

            isDonePinging = true;
            timeSinceFinalPingSent.Stop();

            foreach (var addressAndPings in rtts)
            {
                // Average over one address's pings. On a tie, the address enumerated first is
                // kept.
                var averageRTT = addressAndPings.Value.Average();
                if (averageRTT < shortestRTT)
                {
                    shortestRTT = averageRTT;
                    shortestRTTEndPoint = addressAndPings.Key;
                }
            }

            onDonePinging(shortestRTTEndPoint, (long)shortestRTT);
        }

        public void Dispose()
        {
            lock (lockOb)
            {
                foreach (var controller in pingStunners)
                {
                    controller.Dispose();
                }
                pingStunners.Clear();
            }
        }
    }
}
