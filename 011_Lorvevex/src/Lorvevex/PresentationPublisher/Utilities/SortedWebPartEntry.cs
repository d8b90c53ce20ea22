/*
 * Pairs a web part with its zone ID and zone index and orders entries by zone index alone. Sorting
 * a list of entries therefore puts them in ascending index order, and zone IDs play no part.
 */
using System;

namespace Lorvevex.PresentationPublisher.Utilities
{
    class SortedWebPartEntry : IComparable<SortedWebPartEntry>
    {
        private int _ZoneIndex;
        private string _ZoneID;
        private object _WebPart;

        public int ZoneIndex
        {
            get
            {
                return _ZoneIndex;
            }
            set
            {
                _ZoneIndex = value;
            }
        }
        public string ZoneID
        {
            get
            {
                return _ZoneID;
            }
            set
            {
                _ZoneID = value;
            }
        }
        public object WebPart
        {
            get
            {
                return _WebPart;
            }
            set
            {
                _WebPart = value;
            }
        }
        public SortedWebPartEntry()
        {
        }
        public SortedWebPartEntry(int ZoneIndex, string ZoneID, object WebPart)
        {
            _ZoneIndex = ZoneIndex;
            _ZoneID = ZoneID;
            _WebPart = WebPart;
        }

        /// <summary>
        /// Compares only ZoneIndex: entries with indexes 2 and 0 sort as 0 then 2, and equal
        /// indexes compare as 0 even across zones. A null other throws NullReferenceException.
        /// </summary>
        public int CompareTo(SortedWebPartEntry other)
        {
            return (ZoneIndex).CompareTo(other.ZoneIndex);
        }

    }
}
