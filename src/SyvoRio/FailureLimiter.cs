/*
 * Counts failures per string key under a lock, with the caller supplying the time. Fail starts a
 * new count at 1 on the first failure or once the window since that first failure has passed, and
 * otherwise increments it. IsBlocked is true while the window is open and the count has reached
 * the maximum. Reset forgets the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvoRio
{
    // Counts failures per key (e.g. an IP) inside a time window that starts at the first failure.
    public sealed class FailureLimiter
    {
        private readonly int _max;
        private readonly TimeSpan _window;
        private readonly Dictionary<string, KeyValuePair<int, DateTime>> _fails =
            new Dictionary<string, KeyValuePair<int, DateTime>>();

        public FailureLimiter(int max, TimeSpan window) { _max = max; _window = window; }

        public bool IsBlocked(string key, DateTime now)
        {
            lock (_fails)
            {
                KeyValuePair<int, DateTime> c;
                // With max 3, the third failure inside the window blocks the key. Once the window
                // passes, the key unblocks even though the count stays until the next Fail
                // restarts it.
                return _fails.TryGetValue(key, out c) && now - c.Value <= _window && c.Key >= _max;
            }
        }

        public void Fail(string key, DateTime now)
        {
            lock (_fails)
            {
                if (_fails.Count > 10000) // prune stale entries
                    foreach (var k in _fails.Where(p => now - p.Value.Value > _window).Select(p => p.Key).ToList())
                        _fails.Remove(k);
                KeyValuePair<int, DateTime> c;
                _fails[key] = _fails.TryGetValue(key, out c) && now - c.Value <= _window
                    ? new KeyValuePair<int, DateTime>(c.Key + 1, c.Value)
                    : new KeyValuePair<int, DateTime>(1, now);
            }
        }

        public void Reset(string key) { lock (_fails) _fails.Remove(key); }
    }
}
