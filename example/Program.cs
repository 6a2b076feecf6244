// Example program: the caller's part of the model library, and no more. It imports a
// tab-separated log into a data set and exports that set with four of the library's exporters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using TorteDex.SensorExplorer.Model;
using TorteDex.SensorExplorer.Model.Data;
using TorteDex.SensorExplorer.Model.Data.Export;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;

namespace TorteDex.SensorExplorer.Example
{
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 2 for wrong usage, 1 if loading fails, any step throws or an export that ran
        /// fails, and 0 otherwise.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SensorExplorerExample.exe <log.txt> <output folder>");
                return 2;
            }

            // The rest of the program implements these interfaces; the library calls only these
            // members here: no sensor is connected and no device is known.
            var program = Caller<IProgram>.Implement(("AlertUser", a => { Console.WriteLine("{0}: {1}", a[1], a[0]); return null; }));
            // Both bodies ignore their arguments and return null on every call. Through Caller,
            // any other member of these interfaces throws NotImplementedException.
            var sensorSystem = Caller<ISensorSystem>.Implement(("GetAssociatedSensorSource", a => null));
            var hacks = Caller<IHacks>.Implement(("GetDeviceObjectForSourceId", a => null));

            // This path is absolute, so every SaveLocation built by file() below is absolute too,
            // and Export's Path.GetDirectoryName gives this folder back.
            var folder = Path.GetFullPath(args[1]);
            // The log's name without extension ("run7.txt" gives "run7") becomes the data set's
            // Name and the prefix of every output file.
            var name = Path.GetFileNameWithoutExtension(args[0]);
            // It is declared outside the try so that finally can reach the set. It stays null if
            // Load throws, and finally then does nothing.
            DataLogFile log = null;
            try
            {
                // Load is handed the folder, so the folder must exist first. CreateDirectory does
                // nothing when it already exists.
                Directory.CreateDirectory(folder);
                log = DataLogFile.Load(args[0], folder);
                var data = log.Data;
                data.Name = name;

                // A data set of any other type makes this cast throw InvalidCastException, which
                // the catch below reports as an error.
                Console.WriteLine("Data set: " + ((FileBackedDataSet_v0_1_3)data).FileName);
                Console.WriteLine("Sensors: " + string.Join(", ", log.SensorNames));
                Console.WriteLine("Streams:");
                foreach (var stream in data.DataStreams)
                {
                    string sensor;
                    // A stream with no entry leaves sensor null and prints as "no sensor".
                    log.DataStreamToSensorNameMap.TryGetValue(stream, out sensor);
                    Console.WriteLine("  {0} ({1}, {2}) of {3}", stream.Name, stream.Type.Name, stream.Units, sensor ?? "no sensor");
                }
                Console.WriteLine("Records: " + data.RecordCount);

                // With name "run7", file("-path.kml") gives the folder joined with
                // "run7-path.kml".
                Func<string, string> file = suffix => Path.Combine(folder, name + suffix);
                // Export prints and swallows its own failure, so later exports still run. Since &=
                // does not short-circuit, once ok is false it stays false.
                var ok = Export("Text", new InterleavedDataExporter(), data, program, sensorSystem, new Dictionary<string, object>
                {
                    { "SaveLocation", file("-interleaved.txt") }, { "FlattenValues", true }, { "NumericValues", true },
                    { "ExportElapsedTime", false }, { "AngularRateInDegsSec", true },
                });
                // Written as name-000.mat, name-001.mat and so on.
                ok &= Export("MATLAB", new MatlabFileDataExporter(), data, program, sensorSystem, new Dictionary<string, object>
                {
                    { "SaveLocation", file(".mat") },
                });

                // Only streams named exactly "Position" count, and the match is case-sensitive.
                var positions = data.DataStreams.Count(x => x.Name == "Position");
                if (positions == 1)
                {
                    ok &= Export("KML", new KmlFileDataExporter(), data, program, sensorSystem, new Dictionary<string, object>
                    {
                        { "SaveLocation", file("-path.kml") }, { "ExportPlaybackPath", false },
                    });
                }
                else
                {
                    Console.WriteLine("KML: skipped (it takes exactly one position stream; the log has {0})", positions);
                }

                // Google Earth needs one or more position streams, while KML needs exactly one.
                // With two position streams, KML is skipped and Google Earth runs.
                if (positions > 0)
                {
                    // This exporter is given the hacks proxy, whose GetDeviceObjectForSourceId
                    // returns null.
                    ok &= Export("Google Earth", new GoogleEarthDataExporter(hacks), data, program, sensorSystem, new Dictionary<string, object>
                    {
                        { "SaveLocation", file("-google-earth.kml") }, { "AltitudeMode", "absolute" },
                        { "GoogleEarthAltitudeOffset", 0.0 }, { "DropPacketSpan", 0 },
                    });
                }
                else
                {
                    Console.WriteLine("Google Earth: skipped (the log has no position)");
                }

                // A skipped export leaves ok unchanged, so skipping KML or Google Earth still
                // gives exit code 0.
                return ok ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            finally
            {
                // The set's reader thread is a foreground thread: end it as the program does on exit.
                var set = log?.Data as FileBackedDataSet_v0_1_3;
                // finally runs on every way out of the try, the returns included. Without this
                // call, the foreground thread could keep the process alive after Main returns.
                if (set != null)
                    set.ProgramIsExiting();
            }
        }

        /// <summary>
        /// Runs one export and prints the files in the output folder that it created or changed.
        /// </summary>
        private static bool Export(string what, IDataExporter exporter, IDataSet data, IProgram program, ISensorSystem sensorSystem,
                                   Dictionary<string, object> options)
        {
            // This line is outside the try below, so a SaveLocation that is not a string path
            // escapes to Main's catch instead of being reported here.
            var folder = Path.GetDirectoryName((string)options["SaveLocation"]);
            // This takes a snapshot of every file's last-write time. A file is listed afterwards
            // if it is new or its time changed, which finds the numbered .mat files without
            // knowing how many there are.
            var before = Directory.GetFiles(folder).ToDictionary(f => f, File.GetLastWriteTimeUtc);
            try
            {
                // If the exporter throws, nothing is listed, not even files it wrote before
                // failing.
                exporter.ExportDataLog(data, options, program, sensorSystem);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: export failed: {1}", what, e.Message);
                return false;
            }

            DateTime time;
            // Sorting by path keeps the listing stable, so name-000.mat is listed before
            // name-001.mat.
            foreach (var f in Directory.GetFiles(folder).OrderBy(f => f))
            {
                if (!before.TryGetValue(f, out time) || time != File.GetLastWriteTimeUtc(f))
                    Console.WriteLine("{0}: wrote {1}", what, f);
            }
            // true only means the exporter did not throw. It does not check that any file was
            // written.
            return true;
        }
    }

    /// <summary>
    /// The caller's part of an interface: the named members (methods, or get_/set_ accessors) run
    /// the given bodies, and any other member throws NotImplementedException.
    /// </summary>
    internal sealed class Caller<T> : RealProxy where T : class
    {
        /// <summary>
        /// Bodies are keyed by plain method name, so overloads that share a name share one body,
        /// and a property is registered by accessor name, such as "get_Name".
        /// </summary>
        private readonly Dictionary<string, Func<object[], object>> _members = new Dictionary<string, Func<object[], object>>();

        /// <summary>
        /// RealProxy(Type) throws ArgumentException unless T is an interface or derives from
        /// MarshalByRefObject.
        /// </summary>
        private Caller() : base(typeof(T))
        {
        }

        /// <summary>
        /// A name given twice makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static T Implement(params (string Name, Func<object[], object> Body)[] members)
        {
            var caller = new Caller<T>();
            foreach (var member in members)
                caller._members.Add(member.Name, member.Body);
            // Every call on the returned T goes through Invoke below.
            return (T)caller.GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Func<object[], object> body;
            // The exception travels in the ReturnMessage and is rethrown at the call site. For
            // example, an unregistered IProgram.Foo throws
            // NotImplementedException("IProgram.Foo").
            if (!_members.TryGetValue(call.MethodName, out body))
                return new ReturnMessage(new NotImplementedException(typeof(T).Name + "." + call.MethodName), call);
            // The body sees only the in-arguments, for example AlertUser's a[0] and a[1]. No
            // out-arguments are returned, and the body's result becomes the call's return value.
            return new ReturnMessage(body(call.InArgs), null, 0, call.LogicalCallContext, call);
        }
    }
}
