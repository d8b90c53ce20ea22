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
            var fileInfo = info1 as FileInfo;
            var fileInfo2 = info2 as FileInfo;
            var value = fileInfo == null ? SqlDateTime.MinValue.Value : fileInfo.LastWriteTime;
            var value2 = fileInfo2 == null ? SqlDateTime.MinValue.Value : fileInfo2.LastWriteTime;
            if (value < value2) return 1;
            if (value > value2) return -1;
            return 0;
        }
    }
}
