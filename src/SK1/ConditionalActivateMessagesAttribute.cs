/*
 * Attribute that records one condition string, read back through Condition; it may appear many
 * times on any target and is not inherited.
 */
using System;

namespace PELTELOR.ElreVia.SafetyVersion.SK1
{
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public class ConditionalActivateMessagesAttribute : Attribute
    {
        private string _condition;

        public ConditionalActivateMessagesAttribute(string condition)
        {
            _condition = condition;
        }

        public string Condition
        {
            get { return _condition; }
        }
    }
}
