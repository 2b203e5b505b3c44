/*
 * Tags a method with a string key and an Enabled flag that defaults to true; only one is allowed
 * per method.
 */
using System;

namespace NovelReconManagerBus
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class MessageKeyAttribute : Attribute
    {
        public string Key { get; set; }
        public bool Enabled { get; set; }
        public MessageKeyAttribute(string key,bool enabled=true)
        {
            this.Key = key;
            this.Enabled = enabled;
        }
    }
}
