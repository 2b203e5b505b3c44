/*
 * Marks a method with an on/off flag read through Enabled; it defaults to off and may appear once
 * per method.
 */
using System;

namespace NovelReconManagerBus
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class EventCommandListenAttribute : Attribute
    {
        public bool Enabled { get; set; }

        public EventCommandListenAttribute(bool enabled = false)
        {
            this.Enabled = enabled;
        }
    }
}
