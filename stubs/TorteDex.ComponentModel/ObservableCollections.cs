// Stand-in for the maker's TorteDex.ComponentModel library (not available): the observable
// collections src/ returns (Graph's plots and axes, MemoryBackedDataSet's records), built on
// System.Collections.ObjectModel.ObservableCollection<T>.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TorteDex.ComponentModel
{
    public interface IObservableCollection<T> : ICollection<T>, INotifyCollectionChanged
    {
    }

    public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>, IObservableCollection<T>
    {
    }

    /// <summary>
    /// Takes changes only between DelayNotificationsAndEnableModifying and
    /// PushNotificationsAndDisableModifying, and raises the notifications held back in between on
    /// the push, in order.
    /// </summary>
    public class EnhancedObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>, IObservableCollection<T>
    {
        // The bools are the starting states of the switches the bracket flips; MemoryBackedDataSet's (true, false) starts read-only, not delaying.
        private bool _modifyingDisabled;
        private bool _notificationsDelayed;
        private readonly Queue<Action> _heldNotifications = new Queue<Action>();

        public EnhancedObservableCollection(bool modifyingDisabled, bool notificationsDelayed)
        {
            _modifyingDisabled = modifyingDisabled;
            _notificationsDelayed = notificationsDelayed;
        }

        public void DelayNotificationsAndEnableModifying()
        {
            _notificationsDelayed = true;
            _modifyingDisabled = false;
        }

        public void PushNotificationsAndDisableModifying()
        {
            _notificationsDelayed = false;
            _modifyingDisabled = true;
            while (_heldNotifications.Count > 0)
            {
                _heldNotifications.Dequeue()();
            }
        }

        protected override void InsertItem(int index, T item)
        {
            CheckModifying();
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            CheckModifying();
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            CheckModifying();
            base.RemoveItem(index);
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            CheckModifying();
            base.MoveItem(oldIndex, newIndex);
        }

        protected override void ClearItems()
        {
            CheckModifying();
            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_notificationsDelayed)
            {
                _heldNotifications.Enqueue(() => base.OnCollectionChanged(e));
                return;
            }
            base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Count and Item[] go into the same queue, so they keep their place beside the
            // collection notifications.
            if (_notificationsDelayed)
            {
                _heldNotifications.Enqueue(() => base.OnPropertyChanged(e));
                return;
            }
            base.OnPropertyChanged(e);
        }

        private void CheckModifying()
        {
            if (_modifyingDisabled)
            {
                throw new InvalidOperationException(
                    "The collection takes changes only between DelayNotificationsAndEnableModifying and PushNotificationsAndDisableModifying.");
            }
        }
    }
}
