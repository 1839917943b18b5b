/*
 * Keeps CSV text as a single string and splits it again on every call, by line ending and then by
 * ';'. These splits serve the counts and the 1-based cell reads. The output bytes are UTF-8 with a
 * BOM in front.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZaldeTec.Export.Packages
{
    public sealed class CsvPackage : ICsvPackage
    {
        private readonly string _data;

        private const char _separator = ';';

        /// <summary>
        /// Picked again on each call: "\r\n" if it appears anywhere in the text, otherwise "\n".
        /// </summary>
        private string NewLineChar => _data.Contains("\r\n") ? "\r\n" : "\n";

        private readonly byte[] _utf8bomfff = new byte[] { 0xEF, 0xBB, 0xBF };

        public CsvPackage(byte[] data)
        {
            _data = Encoding.UTF8.GetString(data);
        }

        public CsvPackage(string data)
        {
            _data = data;
        }

        public byte[] ToByteArray()
        {
            List<byte> withBom = new List<byte>(_utf8bomfff);
            withBom.AddRange(Encoding.UTF8.GetBytes(_data));
            return withBom.ToArray();
        }

        public override string ToString()
        {
            return _data;
        }

        /// <summary>
        /// A trailing newline adds an empty last row, so "a;b\nc;d\n" counts 3.
        /// </summary>
        public int RowsCount => _data.Split(NewLineChar).Length;

        /// <summary>
        /// Only the first line is measured, so "a;b;c\nx" gives 3.
        /// </summary>
        public int ColumnsCount => _data.Split(NewLineChar)[0].Split(_separator).Length;

        public string GetValue(int row, int column)
        {
            // In "a;b\nc;d", row 2 column 1 gives "c". Positions outside the split arrays throw
            // IndexOutOfRangeException.
            return _data.Split(NewLineChar)[row - 1].Split(_separator)[column - 1];
        }
    }
}
