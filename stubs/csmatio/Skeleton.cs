// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace csmatio.types
{
    public class MLArray { }
    public class MLCell : MLArray
    {
        public MLCell(string name, int[] dims) { }
        public MLArray this[int index] { get => throw null; set => throw null; }
        public MLArray this[int m, int n] { get => throw null; set => throw null; }
        public int N => throw null;
    }
    public class MLChar : MLArray { public MLChar(string name, string value) { } }
    public class MLDouble : MLArray { public MLDouble(string name, double[][] values) { } public double Get(int m, int n) => throw null; public int N => throw null; }
}

namespace csmatio.io
{
    public class MatFileReader { public MatFileReader(string fileName) { } public csmatio.types.MLArray GetMLArray(string name) => throw null; }
    public class MatFileWriter { public MatFileWriter(string fileName, ICollection<csmatio.types.MLArray> data, bool compress) { } }
}
