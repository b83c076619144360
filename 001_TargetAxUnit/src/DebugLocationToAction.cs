/*
 * Collects actions keyed by source file and line, and runs them when the build reaches that
 * location. AddAction appends to a list for each location, so several actions can share one
 * location and run in the order they were added. OnLocation looks up the pair and calls each
 * action with the current function and the (file, line) tuple. It does nothing when no action is
 * registered there.
 */
using AX.Target.Builder.Itf;
using System.Collections.Generic;

namespace Target.AxUnit
{
    internal class DebugLocationToAction
    {
        private class Loc
        {
            private readonly string file;
            private readonly int line;

            public Loc(string file, int line)
            {
                this.file = file;
                this.line = line;
            }

            public override int GetHashCode()
            {
                // Together with Equals below, this makes two Loc instances with the same file and
                // line find the same dictionary entry.
                return line.GetHashCode() + file.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if(this == obj)
                    return true;
                if(!(obj is Loc))
                    return false;

                var l = (Loc)obj;
                return this.line == l.line && this.file == l.file;
            }
        }


        public void AddAction(string file, int line, ActionAtLocation action)
        {
            var loc = new Loc(file, line);
            if(!this.m_Actions.TryGetValue(loc, out var actions))
            {
                actions = new List<ActionAtLocation>();
                m_Actions[loc] = actions;
            }
            actions.Add(action);
        }

        public void OnLocation(string file, int line, IFunction func)
        {
            if(m_Actions.TryGetValue(new Loc(file, line), out var actions))
            {
                foreach(var a in actions)
                {
                    a(func, (file, line));
                }
            }
        }

        private readonly IDictionary<Loc, IList<ActionAtLocation>> m_Actions = new Dictionary<Loc, IList<ActionAtLocation>>();
    }
}
