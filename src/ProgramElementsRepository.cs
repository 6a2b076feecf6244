/*
 * Keeps registered program elements in lists keyed by a type Guid, optional UI properties keyed by
 * the element itself, list-change listeners keyed by type Guid, and one primary selected element.
 * Registering or unregistering updates the lists and then calls that type's listeners with an Add
 * or Remove event. After DelayNotifications, Add events are queued as DelayedNotifications, and
 * PushNotifications later sends them in order. Remove events always go out at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using TorteDex.SensorExplorer.Model.Ui.Properties;

namespace TorteDex.SensorExplorer.Model
{
    /// <summary>
    /// One queued Add event together with the listener list it is to be delivered to.
    /// </summary>
    public class DelayedNotifications
    {
        public Guid TypeId { get; set; }
        public List<NotifyCollectionChangedEventHandler> Listeners { get; set; }
        public NotifyCollectionChangedEventArgs EventArgs { get; set; }

        public DelayedNotifications(Guid typeId, List<NotifyCollectionChangedEventHandler> listeners,
                                    NotifyCollectionChangedEventArgs eventArgs)
        {
            TypeId = typeId;
            Listeners = listeners;
            EventArgs = eventArgs;
        }
    }


    public class ProgramElementsRepository : IElementRepository
    {
        /// <summary>
        /// The registration checks allow each listener delegate to belong to at most one type id.
        /// </summary>
        private readonly Dictionary<Guid, List<NotifyCollectionChangedEventHandler>> _elementListChangedListeners =
            new Dictionary<Guid, List<NotifyCollectionChangedEventHandler>>();

        /// <summary>
        /// Each element sits in at most one type's list, because RegisterElement searches all lists
        /// first.
        /// </summary>
        private readonly Dictionary<Guid, List<object>> _elementLists = new Dictionary<Guid, List<object>>();

        private readonly Dictionary<object, IUiProperties> _uiProperties = new Dictionary<object, IUiProperties>();

        private object _primarySelectedElement;

        public readonly Queue<DelayedNotifications> _delayedNotifications = new Queue<DelayedNotifications>();

        private bool _areNotificationsDelayed;

        public object PrimarySelectedElement
        {
            get { return _primarySelectedElement; }
            // Raises PrimarySelectedElementChanged on every set, even when the value is unchanged.
            private set
            {
                _primarySelectedElement = value;
                OnPrimarySelectedElementChanged(_primarySelectedElement);
            }
        }

        public event EventHandler<SingleValueEventArgs<object>> PrimarySelectedElementChanged;

        public bool RequestChangePrimarySelectedElement(object elementToSelect)
        {
            PrimarySelectedElement = elementToSelect;
            return true;
        }

        public void RegisterElement(Guid typeId, object element, IUiProperties uiProperties = null)
        {
            // The type's list is created before the duplicate check, so it remains even if this
            // call then throws.
            if (!_elementLists.ContainsKey(typeId))
            {
                _elementLists.Add(typeId, new List<object>());
            }

            var matchingElements = _elementLists.Where(kv => kv.Value.Contains(element));
            if (matchingElements.Count() != 0)
            {
                throw new InvalidOperationException("The provided element is already registred.");
            }

            // The element and its UI properties are stored before listeners run, so a listener can
            // already retrieve both.
            _elementLists[typeId].Add(element);

            if (uiProperties != null)
            {
                _uiProperties.Add(element, uiProperties);
            }

            OnElementRegistered(typeId, element);
        }

        public void UnregisterElement(object element)
        {
            // Zero matches throws; more than one cannot arise, because RegisterElement refuses an
            // element already in any list.
            var matchingElements = _elementLists.Where(kv => kv.Value.Contains(element));
            if (matchingElements.Count() != 1)
            {
                throw new InvalidOperationException("The provided element does not exist in the element repository.");
            }

            // The matching pair gives both the list to remove from and the type Guid whose
            // listeners are told.
            var elementTypeKv = matchingElements.Single();
            elementTypeKv.Value.Remove(element);

            if (DoUiPropertiesExistForElement(element))
            {
                _uiProperties.Remove(element);
            }

            OnElementUnregistered(elementTypeKv.Key, element);
        }

        public void RegisterElementListChangedListener(Guid typeId, NotifyCollectionChangedEventHandler listener)
        {
            if (!_elementListChangedListeners.ContainsKey(typeId))
            {
                _elementListChangedListeners.Add(typeId, new List<NotifyCollectionChangedEventHandler>());
            }

            var matchingListeners = _elementListChangedListeners.Where(kv => kv.Value.Contains(listener));
            if (matchingListeners.Count() != 0)
            {
                throw new InvalidOperationException("A listener cannot be registered multiple times.");
            }

            _elementListChangedListeners[typeId].Add(listener);
        }

        public void UnregisterElementListChangedListener(NotifyCollectionChangedEventHandler listener)
        {
            var matchingListeners = _elementListChangedListeners.Where(kv => kv.Value.Contains(listener));
            if (matchingListeners.Count() != 1)
            {
                throw new InvalidOperationException("The listener is not registered.");
            }

            matchingListeners.Single().Value.Remove(listener);
        }

        public IEnumerable<object> RetrieveElementList(Guid typeId)
        {
            if (!_elementLists.ContainsKey(typeId))
            {
                // An unknown type id yields a new empty list. A known id returns the internal list
                // itself, so later registrations appear in it.
                return new List<object>();
            }
            return _elementLists[typeId];
        }

        public IUiProperties RetrieveUiProperties(object element)
        {
            // Throws KeyNotFoundException for an element registered without UI properties;
            // DoUiPropertiesExistForElement checks this beforehand.
            return _uiProperties[element];
        }

        public bool DoUiPropertiesExistForElement(object element)
        {
            return _uiProperties.ContainsKey(element);
        }

        public void DelayNotifications()
        {
            _areNotificationsDelayed = true;
        }

        public void PushNotifications()
        {
            // The flag is cleared first, so events raised by listeners during this loop are sent
            // at once instead of queued.
            _areNotificationsDelayed = false;
            while (_delayedNotifications.Count > 0)
            {
                var notification = _delayedNotifications.Dequeue();
                foreach (var listener in notification.Listeners)
                {
                    listener(this, notification.EventArgs);
                }
            }
        }

        private void OnPrimarySelectedElementChanged(object primarySelectedElement)
        {
            var handler = PrimarySelectedElementChanged;
            if (handler != null)
                handler(this, new SingleValueEventArgs<object>(primarySelectedElement));
        }

        private void OnElementRegistered(Guid typeId, object newElement)
        {
            // With no listener list for the type, nothing is sent or queued. A list that exists
            // but is empty still gets a queued entry while delaying.
            if (!_elementListChangedListeners.ContainsKey(typeId))
            {
                return;
            }

            var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                                                             new List<object> { newElement });

            if (_areNotificationsDelayed)
            {
                // Queues the type's live listener list, not a copy, so PushNotifications calls
                // whoever is registered for the type when it runs.
                _delayedNotifications.Enqueue(new DelayedNotifications(typeId, _elementListChangedListeners[typeId],
                                                                        args));
                return;
            }

            // Listeners must not add or remove listeners of this type while being called, since
            // changing a List during foreach throws InvalidOperationException.
            foreach (var listener in _elementListChangedListeners[typeId])
            {
                listener(this, args);
            }
        }

        /// <summary>
        /// Sent at once even while delaying, so a listener can see an element's Remove before its
        /// queued Add.
        /// </summary>
        private void OnElementUnregistered(Guid typeId, object oldElement)
        {
            if (!_elementListChangedListeners.ContainsKey(typeId))
            {
                return;
            }

            var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new List<object>() { oldElement });
            foreach (var listener in _elementListChangedListeners[typeId])
            {
                listener(this, args);
            }
        }
    }
}
