/*
 * A list of named report values: Add appends without checking names, so a duplicate stays, and
 * Item, which returns the first exact case-sensitive match, hides later ones. Value is settable,
 * so callers update a parameter in place rather than adding it again.
 */
using System.Collections.Generic;

namespace Bralerio.Shared.Report
{
    public class ProcessParameters
    {
        private List<ProcessParameter> parameters = new List<ProcessParameter>();

        public void Add(ProcessParameter processParameter)
        {
            this.parameters.Add(processParameter);
        }

        // Returns null for a name that was not added.
        public ProcessParameter Item(string name)
        {
            return this.parameters.Find(parameter => parameter.Name == name);
        }
    }

    public class ProcessParameter
    {
        private string name;
        private object value;

        public ProcessParameter(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        internal string Name
        {
            get { return this.name; }
        }

        public object Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
    }
}
