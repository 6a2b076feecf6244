// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace TorteDex.ComponentModel
{
    public interface IObservableCollection<T> : ICollection<T>, System.Collections.Specialized.INotifyCollectionChanged { }
    public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>, IObservableCollection<T> { }
    public class EnhancedObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>, IObservableCollection<T>
    {
        public EnhancedObservableCollection(bool flag1, bool flag2) { }
        public void DelayNotificationsAndEnableModifying() => throw null;
        public void PushNotificationsAndDisableModifying() => throw null;
    }
}
