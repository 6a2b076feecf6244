/*
 * Tests for ProgramElementsRepository: elements are registered under a Guid type id, with or
 * without UI properties, and list-change listeners are bound to a single type id. The tests also
 * cover the primary selection and a mode in which additions are held back until pushed. Each test
 * builds a fresh repository and reads events back through Recorder, which turns every
 * collection-change notification into a string so that the order of the events can be asserted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using TorteDex.SensorExplorer.Model.Ui.Properties;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class ProgramElementsRepositoryTests
    {
        /// <summary>
        /// Fresh ids on every run, shared by all tests; since each test makes its own repository,
        /// reusing them across tests carries no state between them.
        /// </summary>
        private static readonly Guid MapType = Guid.NewGuid();
        private static readonly Guid GraphType = Guid.NewGuid();

        /// <summary>
        /// Every member throws, so the first test passes only if the repository stores and returns
        /// this object without reading its mode, view or events.
        /// </summary>
        private class UiProperties : IUiProperties
        {
            public UiPropertyMode Mode { get { throw new NotImplementedException(); } }
            public Control CustomView { get { throw new NotImplementedException(); } }
            public event EventHandler RepopulatePropertyGridRequired
            {
                add { throw new NotImplementedException(); }
                remove { throw new NotImplementedException(); }
            }
            public void PopulatePropertyGrid(VisualHint.SmartPropertyGrid.PropertyGrid propertyGrid) { throw new NotImplementedException(); }
            public void UnloadPropertyGrid(VisualHint.SmartPropertyGrid.PropertyGrid propertyGrid) { throw new NotImplementedException(); }
            public void ResyncProperties() { throw new NotImplementedException(); }
        }

        // Records each notification as "Add:element" / "Remove:element".
        private static NotifyCollectionChangedEventHandler Recorder(List<string> log)
        {
            // For an Add, NewItems is set; for a Remove it is null and OldItems holds the element.
            // Only item 0 is logged, so each event is expected to carry a single element.
            // Registering "map1" logs "Add:map1".
            return (s, e) => log.Add(e.Action + ":" + (e.NewItems ?? e.OldItems)[0]);
        }

        [Fact]
        public void ElementIsRegisteredWithUiPropertiesAndUnregistered()
        {
            IElementRepository repository = new ProgramElementsRepository();
            var log = new List<string>();
            // The listener is registered before the element, so it hears the Add.
            repository.RegisterElementListChangedListener(MapType, Recorder(log));
            var properties = new UiProperties();

            // The three-argument overload attaches UI properties; the later lookups by element
            // alone show the repository finds them without the type id.
            repository.RegisterElement(MapType, "map1", properties);
            Assert.Equal(new object[] { "map1" }, repository.RetrieveElementList(MapType));
            Assert.True(repository.DoUiPropertiesExistForElement("map1"));
            Assert.Same(properties, repository.RetrieveUiProperties("map1"));

            // Removal names only the element; the repository itself finds the type id the element
            // was filed under.
            repository.UnregisterElement("map1");
            Assert.Empty(repository.RetrieveElementList(MapType));
            Assert.False(repository.DoUiPropertiesExistForElement("map1"));
            // Exactly one Add and one Remove are raised, in that order.
            Assert.Equal(new[] { "Add:map1", "Remove:map1" }, log);
        }

        [Fact]
        public void DuplicatesAndUnknownsAreRefused()
        {
            var repository = new ProgramElementsRepository();
            NotifyCollectionChangedEventHandler listener = (s, e) => { };
            // Registered without UI properties, so RetrieveUiProperties further down has nothing
            // to find and throws KeyNotFoundException.
            repository.RegisterElement(MapType, "map1");
            repository.RegisterElementListChangedListener(MapType, listener);

            // An element and a listener each belong to one type id only.
            Assert.Throws<InvalidOperationException>(() => repository.RegisterElement(MapType, "map1"));
            // An element already filed under MapType is refused under another type id as well.
            Assert.Throws<InvalidOperationException>(() => repository.RegisterElement(GraphType, "map1"));
            Assert.Throws<InvalidOperationException>(() => repository.RegisterElementListChangedListener(GraphType, listener));
            Assert.Throws<InvalidOperationException>(() => repository.UnregisterElement("unknown"));
            // A new lambda is a different delegate from any registered one, so unregistering it
            // counts as unknown.
            Assert.Throws<InvalidOperationException>(() => repository.UnregisterElementListChangedListener((s, e) => { }));
            Assert.Throws<KeyNotFoundException>(() => repository.RetrieveUiProperties("map1"));
            // An unknown type id gives an empty list rather than an exception.
            Assert.Empty(repository.RetrieveElementList(Guid.NewGuid()));
            // The refused calls left the earlier registration untouched.
            Assert.Equal(new object[] { "map1" }, repository.RetrieveElementList(MapType));
        }

        [Fact]
        public void PrimarySelectionIsTakenAndAnnounced()
        {
            var repository = new ProgramElementsRepository();
            var announced = new List<object>();
            // e.Item carries the element just selected.
            repository.PrimarySelectedElementChanged += (s, e) => announced.Add(e.Item);

            // The request reports acceptance with true, after which the handler has seen the new
            // selection exactly once.
            Assert.True(repository.RequestChangePrimarySelectedElement("graph1"));
            Assert.Equal("graph1", repository.PrimarySelectedElement);
            Assert.Equal(new object[] { "graph1" }, announced);
        }

        [Fact]
        public void ListenersHearOnlyTheirTypeIdUntilUnregistered()
        {
            var repository = new ProgramElementsRepository();
            var mapLog = new List<string>();
            var graphLog = new List<string>();
            var mapListener = Recorder(mapLog);
            repository.RegisterElementListChangedListener(MapType, mapListener);
            repository.RegisterElementListChangedListener(GraphType, Recorder(graphLog));

            repository.RegisterElement(MapType, "map1");
            repository.RegisterElement(GraphType, "graph1");
            // From here on, map additions must not reach mapLog.
            repository.UnregisterElementListChangedListener(mapListener);
            repository.RegisterElement(MapType, "map2");

            // Each listener only hears its own type id, and mapLog stops at map1 because the
            // listener was removed before map2.
            Assert.Equal(new[] { "Add:map1" }, mapLog);
            Assert.Equal(new[] { "Add:graph1" }, graphLog);
        }

        [Fact]
        public void DelayedAdditionsAreReplayedInOrderOnPushWhileRemovalsGoAtOnce()
        {
            var repository = new ProgramElementsRepository();
            var log = new List<string>();
            repository.RegisterElementListChangedListener(MapType, Recorder(log));
            repository.RegisterElementListChangedListener(GraphType, Recorder(log));
            // Registered before the delay starts, so its Add goes out at once.
            repository.RegisterElement(MapType, "old");

            repository.DelayNotifications();
            repository.RegisterElement(MapType, "map1");
            repository.RegisterElement(GraphType, "graph1");
            repository.RegisterElement(MapType, "map2");
            // A removal made while notifications are delayed is sent immediately, as the assertion
            // below shows.
            repository.UnregisterElement("old");
            Assert.Equal(new[] { "Add:old", "Remove:old" }, log);

            // The held additions are replayed in registration order across type ids. Both
            // listeners write to the same log, so the result interleaves as map1, graph1, map2.
            repository.PushNotifications();
            // Skip(2) passes over the "old" entries logged before the push.
            Assert.Equal(new[] { "Add:map1", "Add:graph1", "Add:map2" }, log.Skip(2));

            // After the push, notifications go out at once again.
            repository.RegisterElement(MapType, "map3");
            Assert.Equal("Add:map3", log.Last());
        }
    }
}
