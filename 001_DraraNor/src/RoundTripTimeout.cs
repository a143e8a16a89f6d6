using System;

namespace DraraNor
{
    /// <summary>
    /// Uses the approach used by TCP to aggressively increase the timeout value when a request fails
    /// and then revert back to an optimal timeout when the requests begin succeeding again. This allows
    /// the stun controller to aggressively send requests when failing, and conserve resources when not needed.
    /// </summary>
    public class RoundTripTimeout
    {
        private const ushort K = 4; // used for calulcating resend timeout, multiplier
        private const float CLOCK_GRANULARITY = 15.625f; // a millisecond value representing the internal clock rate, used as the lower bound on timeout
        private const float ALPHA = 0.125f; // used for smoothing the rtt estimates
        private const float BETA = 0.25f; // used for smoothing the variation estimates
        private const int MAX_TIMEOUT = 60 * 1000;
        private const int NUM_TIMEOUTS_BEFORE_RECALCULATING = 4;

        // The initial timeout is for an unreliable data path, so we need a shorter time to revert to on failure
        public RoundTripTimeout(int initialTimeout = 500 /*kept short as a result of using UDP which must handle packet loss on its own*/)
        {
            this._timeout = initialTimeout;
        }

        private int _timeout;
        public int Timeout => _timeout;

        private bool resetVariationAndSmoothedRTT = true;
        private float smoothedRTT = 0;
        private float rttVariation = 0;

        private int consecutiveFailedRequestCount = 0;

        // Smooths out the current round trip time and gets a prediction of the round trip time of the next request. 
        // The combination of factoring in the variation gives a pretty good margin of error without sacrificing calculation speed.
        public void ReceivedResponse(int roundTripTime)
        {
            if (resetVariationAndSmoothedRTT)
            {
                resetVariationAndSmoothedRTT = false;

                /* When there is no smoothed RTT, record RTT as initial value as is.
                 * Estimated round trip tiem will equal 3x the intial value, and the normal smoothing
                 * algorithm will occur on the next sample.
                 */
                smoothedRTT = roundTripTime;
                // Integer division truncates odd samples, e.g. 101 gives 50. With K = 4 the first
                // timeout is about 3x the sample: 100 gives 100 + 4*50 = 300.
                rttVariation = roundTripTime / 2;
            }
            else
            {
                // Variation must be updated before smoothedRTT so the deviation is measured
                // against the previous estimate. For example, with smoothed 100, variation 50 and
                // sample 200, variation becomes 62.5, smoothed becomes 112.5 and the timeout 362.
                rttVariation = (1 - BETA) * rttVariation + BETA * Math.Abs(smoothedRTT - roundTripTime);
                smoothedRTT = (1 - ALPHA) * smoothedRTT + ALPHA * roundTripTime;
            }

            // Calculate the new timeout, using the variation to prevent spurious retransmits
            _timeout = (int)(smoothedRTT + Math.Max(CLOCK_GRANULARITY, K * rttVariation));

            // Limit the maximum to some value that will work globally
            _timeout = Math.Min(_timeout, MAX_TIMEOUT);

            // A response ends the failure streak, so the reset count starts over.
            consecutiveFailedRequestCount = 0;
        }

        // Gets the next timeout value in the sequence, result of an exponential backoff, and also handles the case
        // where the RTT estimate becomes invalidated due to the bandwidth changing in a big way
        public void ResendingFailedRequest()
        {
            // exponential backoff on retransmit to avoid congestion and failures under heavy load
            _timeout *= 2;
            // Capping after every doubling keeps the value at or below 60000, so repeated resends
            // cannot grow it further.
            _timeout = Math.Min(_timeout, MAX_TIMEOUT);

            consecutiveFailedRequestCount++;
            // Equality means the reset is flagged once per failure streak. The flag stays set
            // until the next response re-seeds the estimates.
            if (consecutiveFailedRequestCount == NUM_TIMEOUTS_BEFORE_RECALCULATING)
            {
                // max retransmit count is 7, so an interval of every 4 times will capture the bulk of the time
                resetVariationAndSmoothedRTT = true;
            }
        }
    }
}
