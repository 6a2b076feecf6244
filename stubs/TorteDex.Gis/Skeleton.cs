// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace TorteDex.Gis { public interface IMap { } public interface ICamera { } }

namespace TorteDex.Gis.GoogleEarth
{
    public static class KmlGenerator
    {
        public static void GenerateKmlPath(IEnumerable<TorteDex.Maths.LinearAlgebra.Vector3> llaPoints, System.IO.Stream output) => throw null;
    }
}
