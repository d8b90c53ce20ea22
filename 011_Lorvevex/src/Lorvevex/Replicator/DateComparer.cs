using System;
using System.Collections;
using System.Data.SqlTypes;
using System.IO;

namespace Lorvevex.Replicator
{
    internal sealed class DateComparer : IComparer
    {
        /// <summary>
        /// The order is newest first, by last write time. A null or non-file argument is treated as
        /// SqlDateTime.MinValue converted to DateTime.
        /// </summary>
        public int Compare(object info1, object info2)
        {
            var file1 = info1 as FileInfo;
            var file2 = info2 as FileInfo;
            var lastWrite1 = file1 == null ? SqlDateTime.MinValue.Value : file1.LastWriteTime;
            var lastWrite2 = file2 == null ? SqlDateTime.MinValue.Value : file2.LastWriteTime;
            if (lastWrite1 < lastWrite2) return 1;
            if (lastWrite1 > lastWrite2) return -1;
            return 0;
        }
    }
}
