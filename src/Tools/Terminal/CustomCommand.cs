/*
 * Holds a named command string with a Guid identifier; public setters and the parameterless
 * constructor let XML serialization rebuild instances.
 */
using System;

namespace TorteDex.SensorExplorer.Model.Tools.Terminal
{
    #region Custom Command

    public class CustomCommand
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string CommandToSend { get; set; }

        public CustomCommand(Guid id, string name, string commandToSend)
        {
            Id = id;
            Name = name;
            CommandToSend = commandToSend;
        }

        /// <summary>
        /// For Xml Serialization only.
        /// </summary>
        public CustomCommand()
        {
        }
    }

    #endregion // Custom Command
}
