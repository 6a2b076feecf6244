using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;

namespace TorteDex.SensorExplorer.Model.Tests
{
    /// <summary>
    /// The caller's part of an interface that the rest of the program implements: the named
    /// members (methods, or get_/set_ accessors) run the given bodies, and any other member
    /// throws NotImplementedException.
    /// </summary>
    public sealed class Caller<T> : RealProxy where T : class
    {
        private readonly Dictionary<string, Func<object[], object>> _members = new Dictionary<string, Func<object[], object>>();

        private Caller() : base(typeof(T))
        {
        }

        public static T Implement(params (string Name, Func<object[], object> Body)[] members)
        {
            var caller = new Caller<T>();
            foreach (var member in members)
                caller._members.Add(member.Name, member.Body);
            return (T)caller.GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Func<object[], object> body;
            if (!_members.TryGetValue(call.MethodName, out body))
                return new ReturnMessage(new NotImplementedException(typeof(T).Name + "." + call.MethodName), call);
            return new ReturnMessage(body(call.InArgs), null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>
    /// The caller's interfaces as the exporters meet them when no sensor is connected.
    /// </summary>
    public static class Callers
    {
        /// <summary>
        /// A program whose AlertUser adds "title: message" to alerts.
        /// </summary>
        public static IProgram Program(List<string> alerts)
        {
            return Caller<IProgram>.Implement(("AlertUser", a => { alerts.Add(a[1] + ": " + a[0]); return null; }));
        }

        /// <summary>
        /// A sensor system with no connected sensors: no stream has a sensor source.
        /// </summary>
        public static ISensorSystem NoSensors()
        {
            return Caller<ISensorSystem>.Implement(("GetAssociatedSensorSource", a => null), ("HasAssociatedSensorSource", a => false));
        }

        /// <summary>
        /// Hacks that know no device for any source id.
        /// </summary>
        public static IHacks NoDevices()
        {
            return Caller<IHacks>.Implement(("GetDeviceObjectForSourceId", a => null));
        }
    }
}
