/*
 * Declares two empty marker attributes; with no AttributeUsage given, either can be applied to any
 * target.
 */
using System;

namespace System
{
    public class SerializableAttribute : Attribute
    {
        public SerializableAttribute()
        {
        }
    }

    public class NonSerializedAttribute : Attribute
    {
        public NonSerializedAttribute()
        {
        }
    }
}
