// Stand-in for the csmatio library's array types (not available): a cell array, a char array and a
// real double matrix, as far as src/ builds and reads MATLAB variables. Element order is MATLAB's
// column-major one; the writer and reader are in MatFile.cs.
using System;

namespace csmatio.types
{
    /// <summary>A named MATLAB variable; a null name is stored as an empty one.</summary>
    public abstract class MLArray
    {
        internal MLArray(string name)
        {
            Name = name ?? "";
        }

        internal string Name { get; }
    }

    public class MLCell : MLArray
    {
        private readonly int[] _dims;
        private readonly MLArray[] _cells;

        public MLCell(string name, int[] dims) : base(name)
        {
            _dims = (int[])dims.Clone();
            var count = 1;
            foreach (var d in dims) { count *= d; }
            _cells = new MLArray[count];
        }

        /// <summary>The cell at a linear, column-major index; an unset cell is null.</summary>
        public MLArray this[int index]
        {
            get { return _cells[index]; }
            set { _cells[index] = value; }
        }

        public MLArray this[int m, int n]
        {
            get { return _cells[Index(m, n)]; }
            set { _cells[Index(m, n)] = value; }
        }

        /// <summary>The number of columns.</summary>
        public int N => _dims[1];

        internal int[] Dims => _dims;

        internal MLArray[] Cells => _cells;

        private int Index(int m, int n)
        {
            if (m < 0 || m >= _dims[0] || n < 0 || n >= N) { throw new IndexOutOfRangeException(); }
            return m + n * _dims[0];
        }
    }

    /// <summary>A 1xN char array of UTF-16 code units.</summary>
    public class MLChar : MLArray
    {
        public MLChar(string name, string value) : base(name)
        {
            Value = value;
        }

        internal string Value { get; }
    }

    public class MLDouble : MLArray
    {
        private readonly double[] _real;

        /// <summary>Builds an MxN matrix from values[row][column].</summary>
        public MLDouble(string name, double[][] values) : base(name)
        {
            M = values.Length;
            N = M == 0 ? 0 : values[0].Length;
            _real = new double[M * N];
            for (var m = 0; m < M; m++)
            {
                for (var n = 0; n < N; n++) { _real[m + n * M] = values[m][n]; }
            }
        }

        internal MLDouble(string name, double[] columnMajor, int m, int n) : base(name)
        {
            _real = columnMajor;
            M = m;
            N = n;
        }

        /// <summary>The number of columns.</summary>
        public int N { get; }

        internal int M { get; }

        internal double[] ColumnMajor => _real;

        public double Get(int m, int n)
        {
            if (m < 0 || m >= M || n < 0 || n >= N) { throw new IndexOutOfRangeException(); }
            return _real[m + n * M];
        }
    }
}
