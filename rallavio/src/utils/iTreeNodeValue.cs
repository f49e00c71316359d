/*
 * Lets a value stored in a tree read and reassign its parent.
 */
#region USING


#endregion

namespace rallavio.utils
{
	public interface iTreeNodeValue
	{
		iTreeNodeValue				Parent			{ get; set; }
	}
}
