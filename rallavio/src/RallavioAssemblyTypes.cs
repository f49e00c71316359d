#region USING
using System;
using System.Xml.Serialization;
#endregion

namespace rallavio
{
	[Flags]
	public enum RallavioAssemblyTypes : byte
	{
		None					= 0,
		Service					= 1,
		System					= Service,		// имя в клиенте менеджера модулей
		User					= 2,
	}
}
