using System;
using System.Collections.Generic;

namespace Agent.Common.Helpers
{
    // list of strings (drive names, file types, users) compared without regard to case
    public class CaselessList : List<String>
    {
        public new bool Contains(String item)
        {
            return FindIndex(x => String.Equals(x, item, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        public new bool Remove(String item)
        {
            int index = FindIndex(x => String.Equals(x, item, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                RemoveAt(index);
            }
            return index >= 0;
        }
    }
}
