/*
 * Marks a class and carries no data; derived classes inherit the mark.
 */
using System;

namespace NovelReconManagerBus
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple =false,Inherited =true)]
    public class MessageTypeAttribute:Attribute
    {
        public MessageTypeAttribute()
        {

        }
    }
}
