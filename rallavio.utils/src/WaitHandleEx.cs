using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.utils
{
  //============================================================================
  // Класс с дополнительными функциями для работы с WaitHandle
  //============================================================================
  public static class WaitHandleEx
  {
    //==========================================================================
    // Создает Task, который ожидает WaitHandle на своем потоке
    //==========================================================================
    public static Task waitAsync(this WaitHandle waitHandle_)
    {
      // If the handle is already signalled, a completed task is returned without registering a
      // wait.
      if (waitHandle_.WaitOne(0)) return Task.FromResult(true);

      var tcs = new TaskCompletionSource<Boolean>();
      // A timeout of -1 waits with no limit; true means the callback runs only once.
      ThreadPool.RegisterWaitForSingleObject(waitHandle_,
          (s, to) => tcs.TrySetResult(true), null, -1, true);
        return tcs.Task;
    }
    //==========================================================================
    // Создает Task, который ожидает когда все WaitHandle станут сигнальными
    //==========================================================================
    public static Task waitAllAsync(this IEnumerable<WaitHandle> waitHandles_)
    {
      // The result completes only after every handle has been signalled.
      return Task.WhenAll(waitHandles_.Select(h => h.waitAsync()));
    }
  }
}
