// Stand-in for the Amib.Threading SmartThreadPool library, which no registry serves: only the
// members SqlDataMover calls. Work items run on their own threads, at most MaxThreads at a time.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Amib.Threading
{
   public class SmartThreadPool
   {
      private readonly object _lock = new object();
      private readonly Queue<Action> _queue = new Queue<Action>();
      private int _running;

      public int MaxThreads { get; set; } = 25;

      public void QueueWorkItem<T>(Action<T> aAction, T aArg)
      {
         lock (_lock)
         {
            _queue.Enqueue(() => aAction(aArg));
            Pump();
         }
      }

      /// <summary>
      /// Returns when every queued item has finished.
      /// </summary>
      public void WaitForIdle()
      {
         lock (_lock)
            while (_running > 0 || _queue.Count > 0)
               Monitor.Wait(_lock);
      }

      // called under _lock
      private void Pump()
      {
         while (_running < Math.Max(1, MaxThreads) && _queue.Count > 0)
         {
            Action item = _queue.Dequeue();
            _running++;
            new Thread(() => Execute(item)) { IsBackground = true }.Start();
         }
      }

      private void Execute(Action aItem)
      {
         try
         {
            aItem();
         }
         catch (Exception)
         {
            // an item's exception stays with the item, as in the pool it stands for
         }
         finally
         {
            lock (_lock)
            {
               _running--;
               Pump();
               Monitor.PulseAll(_lock);
            }
         }
      }
   }
}
