/*
 * Declares asynchronous logging of formatted messages and of exceptions with an optional prefix.
 */
#region USING

using System;
using System.Threading.Tasks;

#endregion

namespace rallavio.utils
{
	public interface ILogger
	{
		Task log(string sFormat_, params object[] arParams_);
		Task log(Exception exc_, string sPrefix_ = null);
	}
}
