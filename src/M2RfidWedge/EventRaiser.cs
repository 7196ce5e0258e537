using System;

namespace M2RfidWedge
{
    /// <summary>
    /// Extension methods for raising events. With no subscribers the handler is null and nothing
    /// happens.
    /// </summary>
    public static class EventRaiser
    {
        // For publishers that subscribe to EventHandler
        // Notice how the T is omitted from either the sender or the value
        // But also notice that the extensions and EventArgs<T> can be considered 
        // REALLY reusable.
        // *reusable in the sense that you can cut and paste this code from one project to the next.
        public static void Raise(this EventHandler handler, object sender)
        {
            // The check and the call both use the parameter copy. An unsubscribe in between
            // therefore cannot turn it null.
            if (handler != null)
                handler(sender, System.EventArgs.Empty);
        }

        // For publishers who subscribe to EventHandler<EventArgs<T>> events 
        // This one carries the data object to the listeners
        public static void Raise<T>(this EventHandler<EventArgs<T>> handler, object sender, T value)
        {
            if (handler != null)
                handler(sender, new EventArgs<T>(value));
        }

        // For publishers who subscribe to EventHandler<T> events based on EventArgs
        // This one doesn't carry additional data, but can be inherited and used that way
        public static void Raise<T>(this EventHandler<T> handler, object sender, T value) where T : EventArgs
        {
            if (handler != null)
                handler(sender, value);
        }

        // For publishers who subscribe to EventHandler<EventArgs<T>> AND who need to carry data. 
        public static void Raise<T>(this EventHandler<EventArgs<T>> handler, object sender, EventArgs<T> value)
        {
            if (handler != null)
                handler(sender, value);
        }
    }
}
