/*
 * Makes shallow copies by reflection: every public property with a public setter is read from the
 * source and written onto a new T. clone walks the source's runtime type, cloneDestType walks T's
 * own properties, and cloneList refills a list with clones of the given items.
 */
#region USING

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#endregion

namespace rallavio.utils
{
	[Serializable]
	public abstract class Cloneable<T> : iCloneable<T>
		where T : new()
	{
		/// Инициализация нового экземпляра объекта
		public static T clone(iCloneable<T> src)
		{
			T res = new T();
			src.GetType().GetProperties().ToList().ForEach(
				p =>
				{
					if (p.CanRead && p.GetSetMethod(false) != null) // чтобы не проверять на MemberType == MemberTypes.Property
						p.SetValue(res, p.GetValue(src, null), null);
				});
			return res;
		}

		public virtual T clone()
		{
			return clone(this);
		}

		/// Инициализация нового экземпляра объекта
		public static T cloneDestType(iCloneable<T> src)
		{
			T res = new T();
			// Because the properties come from T, src must expose each of them, for example by
			// being a T itself.
			typeof(T).GetProperties().ToList().ForEach(
				p =>
				{
					if (p.CanRead && p.GetSetMethod(false) != null) // чтобы не проверять на MemberType == MemberTypes.Property
						p.SetValue(res, p.GetValue(src, null), null);
				});
			return res;
		}

		public virtual T cloneDestType()
		{
			return cloneDestType(this);
		}

		protected void cloneList<TL>(IEnumerable<iCloneable<TL>> from_, List<TL> to_)
		{
			// The target list is emptied first, so it ends up holding only the new clones.
			to_.Clear();
			to_.AddRange(from_.ToArray().Select(f => f.clone()));
		}
	}
}
