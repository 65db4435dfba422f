/*
 * Roots targets by id and makes each root followed by an immunity window. TryRoot refuses while
 * the target is rooted or immune. IsRooted, IsImmune and RootedFor read the stored window against
 * a given time.
 */
using System;
using System.Collections.Generic;

namespace Retheme.Core
{
    public sealed class RootTracker
    {
        private readonly Dictionary<long, (double Until, double ImmuneUntil)> _targets = new();

        public bool TryRoot(long id, double now, double seconds, double immunitySeconds, bool eligible = true)
        {
            if (!eligible || seconds <= 0d) { return false; }
            // A root is refused until ImmuneUntil has passed; that time already covers the root
            // itself, because immunity starts when the root ends.
            if (_targets.TryGetValue(id, out var old) && (now < old.Until || now < old.ImmuneUntil)) { return false; }
            var until = now + seconds;
            // For example, now 5, seconds 3 and immunity 8 give rooted until 8 and immune until
            // 16. A negative immunity becomes 0.
            _targets[id] = (until, until + Math.Max(0d, immunitySeconds));
            return true;
        }

        public bool IsRooted(long id, double now) => _targets.TryGetValue(id, out var item) && now < item.Until;
        public bool IsImmune(long id, double now) => _targets.TryGetValue(id, out var item) && now >= item.Until && now < item.ImmuneUntil;
        public double RootedFor(long id, double now) => _targets.TryGetValue(id, out var item) ? Math.Max(0d, item.Until - now) : 0d;
        public void Forget(long id) => _targets.Remove(id);
        public void Clear() => _targets.Clear();
    }
}
