/*
 * Event data carrying two values of separate generic types, set in the constructor and read-only
 * elsewhere.
 */
using System;

namespace TorteDex.SensorExplorer.Model
{
    public class DoubleValueEventArgs<T, U> : EventArgs
    {
        public T Item1 { get; private set; }
        public U Item2 { get; private set; }

        public DoubleValueEventArgs(T item1, U item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
