/*
 * Wraps a value type in a reference object, with implicit conversions in both directions.
 */
#region USING


#endregion

namespace rallavio.utils
{
	public class Box<T>
		where T : struct
	{
		public T Value { get; set; }

		public Box()
		{
			;
		}

		public Box(T value_)
		{
			Value = value_;
		}

		/// <summary>
		/// Converting a null box throws NullReferenceException.
		/// </summary>
		public static implicit operator T(Box<T> box_)
		{
			return box_.Value;
		}

		public static implicit operator Box<T>(T value_)
		{
			return new Box<T>(value_);
		}
	}
}
