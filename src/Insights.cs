using System;

namespace Ixnero
{
    /// <summary>
    /// Plain data holder; all fields are public and set by callers.
    /// </summary>
    public class Insight
    {
        public string Id, Icon, Title, Desc, ActionText, Target;
        public int Severity;               // 0 ok · 1 info · 2 aviso
        public Action Action;              // nulo = só informa
    }
}
