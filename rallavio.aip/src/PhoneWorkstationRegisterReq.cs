/*
 * Extends WorkstationMessage with a list of line strings that starts empty and can be filled but
 * not replaced.
 */
using System.Collections.Generic;

namespace rallavio.aip
{
	public class PhoneWorkstationRegisterReq : WorkstationMessage
	{
		public List<string> Lines { get; private set; } = new List<string>();

		public PhoneWorkstationRegisterReq()
		{ }

		public PhoneWorkstationRegisterReq(MessageID id_) : base(id_)
		{ }
	}
}
