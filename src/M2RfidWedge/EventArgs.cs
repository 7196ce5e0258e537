using System;

namespace M2RfidWedge
{
    /// <summary>
    /// EventArgs that carries one value, set when it is created.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
