/*
 * Checks the graphing model's change notifications. A Graph must announce plots added to its Plots
 * collection, and a Plot must pass appended data to TimedDataAppended listeners as the very arrays
 * it was given. Each settable property of Graph, Axis, Plot and Range must store its value and
 * raise a single PropertyChanged naming it. The property test runs once per row yielded by
 * SettableProperties and sets and reads the property by reflection, so one method covers every
 * type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using TorteDex.SensorExplorer.Model.Graphing;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class GraphingTests
    {
        [Fact]
        public void AppendedPointsReachTheListenersAndAddedPlotsAreAnnounced()
        {
            var graph = new Graph();
            var plot = new Plot { XAxis = new Axis(typeof(DateTime)), YAxis = new Axis(typeof(double)) };
            var added = new List<object>();
            // NewItems holds the plots each Add brought in, so after the single Add below this
            // list must hold exactly that plot.
            graph.Plots.CollectionChanged += (s, e) => added.AddRange(e.NewItems.Cast<object>());
            graph.Plots.Add(plot);

            var x = new[] { new DateTime(2024, 1, 1), new DateTime(2024, 1, 2) };
            var y = new object[] { 1.5, 2.5 };
            plot.AppendData(x, y); // no listener yet: nothing happens
            var received = new List<TimedDataAppendedEventArgs>();
            plot.TimedDataAppended += (s, e) => { Assert.Same(plot, s); received.Add(e); };
            // Only this second append may reach the handler; Assert.Single below fails if the
            // first append had also been delivered to the late subscriber.
            plot.AppendData(x, y);

            Assert.Equal(new object[] { plot }, added);
            Assert.Single(received);
            // Assert.Same checks reference identity, so the event must carry the caller's own
            // arrays, not copies of them.
            Assert.Same(x, received[0].XValues);
            Assert.Same(y, received[0].YValues);
        }

        /// <summary>
        /// Each row holds a fresh target, a property name and a value for the theory below. A new
        /// instance per row keeps one row's handlers and values from reaching another.
        /// </summary>
        public static IEnumerable<object[]> SettableProperties()
        {
            yield return new object[] { new Graph(), "Id", Guid.NewGuid() };
            yield return new object[] { new Graph(), "Name", "Attitude" };
            yield return new object[] { new Graph(), "UiView", null };
            yield return new object[] { new Graph(), "BackgroundColor", Color.Gray };
            yield return new object[] { new Graph(), "BorderColor", Color.Red };
            yield return new object[] { new Graph(), "TextColor", Color.Blue };
            yield return new object[] { new Graph(), "LayoutMode", Graph.GraphLayoutMode.Individual };
            yield return new object[] { new Axis(typeof(double)), "Name", "Yaw" };
            yield return new object[] { new Axis(typeof(double)), "Mode", AxisMode.Fixed };
            yield return new object[] { new Axis(typeof(double)), "Range", new Range(-180, 180) };
            yield return new object[] { new Plot(), "Name", "Yaw" };
            yield return new object[] { new Plot(), "Color", Color.Green };
            yield return new object[] { new Plot(), "XAxis", new Axis(typeof(DateTime)) };
            yield return new object[] { new Plot(), "YAxis", new Axis(typeof(double)) };
            yield return new object[] { new Range(), "Minimum", -1.0 };
            yield return new object[] { new Range(), "Maximum", 1.0 };
        }

        [Theory]
        [MemberData(nameof(SettableProperties))]
        public void SettingAPropertyStoresItAndRaisesPropertyChangedWithItsName(INotifyPropertyChanged target,
                                                                               string property, object value)
        {
            var raised = new List<string>();
            target.PropertyChanged += (s, e) => { Assert.Same(target, s); raised.Add(e.PropertyName); };
            // GetProperty looks the public property up by its exact name as given in the data row.
            var accessor = target.GetType().GetProperty(property);

            accessor.SetValue(target, value);

            Assert.Equal(value, accessor.GetValue(target));
            // Exactly one event carrying the property's name, so a setter that raised twice, or
            // under another name, fails here.
            Assert.Equal(new[] { property }, raised);
        }
    }
}
