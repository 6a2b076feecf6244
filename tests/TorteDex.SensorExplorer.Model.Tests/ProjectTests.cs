/*
 * Tests Project's property change notifications. Setting Name or IsSaved raises PropertyChanged
 * carrying the property's name, in the order of the assignments. A null name is rejected with
 * NoNullAllowedException; the default "New Project" is kept and no event fires. An empty name is
 * accepted like any other string.
 */
using System.Collections.Generic;
using System.Data;
using TorteDex.SensorExplorer.Model.Projects;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void RenameAndSavedFlagRaisePropertyChanged()
        {
            var project = new Project();
            var changed = new List<string>();
            project.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Each assignment yields one event, so the expected list follows this order.
            project.Name = "Flight 12";
            project.IsSaved = false;

            Assert.Equal("Flight 12", project.Name);
            Assert.False(project.IsSaved);
            Assert.Equal(new[] { "Name", "IsSaved" }, changed);
        }

        [Fact]
        public void NullNameIsRefusedAndEmptyNameTaken()
        {
            var project = new Project();
            var changed = new List<string>();
            project.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // The failed set leaves both the name and the event log unchanged.
            Assert.Throws<NoNullAllowedException>(() => project.Name = null);
            Assert.Equal("New Project", project.Name);
            Assert.Empty(changed);

            // Empty differs from null: it is stored and announced.
            project.Name = "";
            Assert.Equal("", project.Name);
            Assert.Equal(new[] { "Name" }, changed);
        }
    }
}
