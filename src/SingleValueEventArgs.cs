/*
 * Event arguments carrying one value of any type, fixed at construction.
 */
using System;

namespace TorteDex.SensorExplorer.Model
{
    public class SingleValueEventArgs<T> : EventArgs
    {
        public T Item { get; private set; }

        public SingleValueEventArgs(T item)
        {
            Item = item;
        }
    }
}
