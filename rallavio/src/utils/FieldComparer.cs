/*
 * Compares objects and tests them for equality by a single key taken from the supplied delegate,
 * so one instance serves both sorting and hashing collections. Equal means CompareTo returns zero,
 * and the hash also comes from the key.
 */
#region USING

using System;
using System.Collections.Generic;

#endregion

namespace rallavio.utils
{
	public class FieldComparer<T> : IComparer<T>, IEqualityComparer<T>
		where T : class
	{
		Func<T, IComparable> _field = null;

		public FieldComparer(Func<T, IComparable> field_)
		{
			_field = field_;
		}

		#region IComparer Members

		public int Compare(T x, T y)
		{
			return _field(x).CompareTo(_field(y));
		}

		#endregion

		#region IEqualityComparer Members

		public bool Equals(T x, T y)
		{
			return Compare(x, y) == 0;
		}

		public int GetHashCode(T obj)
		{
			return _field(obj).GetHashCode();
		}

		#endregion
	}
}
