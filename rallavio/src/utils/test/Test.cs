/*
 * Base class for tests, giving subclasses a cancellation source and a random number generator.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;

namespace rallavio.utils.test
{
	public class Test
	{
		protected CancellationTokenSource _cancel = new CancellationTokenSource();
		protected Random _rnd = new Random();
	}
}
