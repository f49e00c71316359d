/*
 * Declares producing a copy of an object as type T.
 */
#region USING


#endregion

namespace rallavio.utils
{
	public interface iCloneable<T>
	{
		T						clone											();
	}
}
