#region USING

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace rallavio.utils
{
	public static class InheritedViewExt
	{
		/// <summary>
		/// Yields objects_ first, then their ancestors with duplicates kept. inherited_ must not
		/// form a cycle, or enumeration never ends.
		/// </summary>
		public static IEnumerable<T> WithInherited<T>(this IEnumerable<T> objects_, Func<T, IEnumerable<T>> inherited_)
		{
			// функция рекурсивно возвращает все родительские категории со всех уровней
			return objects_.Concat(objects_.SelectMany(g => WithInherited(inherited_(g), inherited_)));
		}
	}
}
