/*
 * Defines a store of program elements grouped by a type Guid, with optional UI properties per
 * element, list-change listeners per type and one primary selected element. In
 * ProgramElementsRepository, DelayNotifications queues element-added notifications until
 * PushNotifications delivers them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using TorteDex.SensorExplorer.Model.Ui.Properties;

namespace TorteDex.SensorExplorer.Model
{
    public interface IElementRepository
    {
        object PrimarySelectedElement { get; }

        event EventHandler<SingleValueEventArgs<object>> PrimarySelectedElementChanged;

        bool RequestChangePrimarySelectedElement(object elementToSelect);

        void RegisterElement(Guid typeId, object element, IUiProperties uiProperties = null);

        void UnregisterElement(object element);

        void RegisterElementListChangedListener(Guid typeId, NotifyCollectionChangedEventHandler listener);

        void UnregisterElementListChangedListener(NotifyCollectionChangedEventHandler listener);

        IEnumerable<object> RetrieveElementList(Guid typeId);

        IUiProperties RetrieveUiProperties(object element);

        bool DoUiPropertiesExistForElement(object element);

        void DelayNotifications();

        void PushNotifications();
    }
}
