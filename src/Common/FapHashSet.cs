using System.Collections.Generic;

namespace Agent.Common
{
    // set of ids (referenced profiles, sub shares) held by a MonitorObject
    public class FapHashSet<T> : HashSet<T>
    {
    }
}
