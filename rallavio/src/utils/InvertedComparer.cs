/*
 * Singleton comparer that reverses the natural IComparable order of T, so ascending sorts come out
 * descending.
 */
using System;
using System.Collections.Generic;

namespace rallavio.utils
{
    public class InvertedComparer<T> : IComparer<T> where T : IComparable<T>
    {
        public static readonly InvertedComparer<T> Instance = new InvertedComparer<T>();

        public int Compare(T x, T y) { return -x.CompareTo(y); }

        private InvertedComparer() { }
    }
}
