namespace RalroVia.Core.Pdfium;

/// <summary>Runs the static PDFium from a single dedicated background thread. Work is taken from prioritized
/// queues and can be cancelled before it starts.</summary>
public static class PdfiumThread
{
   static readonly Queue<WorkItem>[] Queues =
   [
      new Queue<WorkItem>(), new Queue<WorkItem>(), new Queue<WorkItem>(),
   ];
   static readonly object Gate = new();
   static int _threadId = -1;

   /// <summary>Whether the current thread is the PDFium thread consumer.</summary>
   public static bool IsCurrent => Environment.CurrentManagedThreadId == _threadId;

   static void EnsureStarted()
   {
      if (_thread != null) return;
      lock (Gate)
      {
       if (_thread != null)
         return;
       Thread newThread = new(Loop) { IsBackground = true, Name = "PDFium", Priority = ThreadPriority.AboveNormal };
       newThread.Start();
       _thread = newThread;
       // Monitor.Wait releases Gate so Loop can record its id. Until then IsCurrent is false
       // everywhere, so no caller can get past EnsureStarted before the id is set.
       while (_threadId == -1)
         Monitor.Wait(Gate);
      }
   }

   static Thread? _thread;
   static void Loop()
   {
      lock (Gate)
      {
       _threadId = Environment.CurrentManagedThreadId;
       Monitor.PulseAll(Gate);
      }
      Native.FPDF_InitLibrary();
      while (true)
      {
       WorkItem item;
       lock (Gate)
         while (true)
         {
            WorkItem? next = null;
            // Lower indexes drain first. Priority casts directly to a queue index, so only values
            // 0 to 2 are valid.
            foreach (Queue<WorkItem> queue in Queues)
            {
               if (queue.Count > 0)
               {
                  next = queue.Dequeue();
                  break;
               }
            }
            if (next != null) { item = next; break; }
            Monitor.Wait(Gate);
         }

       // The token is checked only before the item starts. A running item is never interrupted.
       if (item.Token.IsCancellationRequested)
         item.Cancel();
       else
         item.Run();
      }
   }

   /// <summary>Schedules a function on the PDFium thread with the given priority, and awaits it.</summary>
   /// <typeparam name="T">Type of the result.</typeparam>
   public static Task<T> Run<T>(Func<T> fn, WorkPriority priority = WorkPriority.High, CancellationToken token = default)
   {
      EnsureStarted();
      // This runs inline because queueing from the PDFium thread and then blocking on the result
      // would never complete.
      if (IsCurrent)
      {
       try { return Task.FromResult(fn()); }
       catch (Exception e) { return Task.FromException<T>(e); }
      }

      WorkItem<T> item = new(fn) { Token = token };
      lock (Gate)
      {
       Queues[(int)priority].Enqueue(item);
       // Pulse is enough because there is exactly one waiting consumer.
       Monitor.Pulse(Gate);
      }
      return item.Tcs.Task;
   }

   /// <summary>Schedules an action on the PDFium thread with the given priority, and awaits it.</summary>
   public static Task Run(Action fn, WorkPriority priority = WorkPriority.High, CancellationToken token = default) =>
      Run(() => { fn(); return true; }, priority, token);

   /// <summary>Invokes a function from the PDFium thread and returns the result. If already on the PDFium thread,
   /// runs synchronously; otherwise blocks the calling thread until completion.</summary>
   public static T Invoke<T>(Func<T> fn)
   {
      EnsureStarted();
      if (IsCurrent)
       return fn();
      return Run(fn).GetAwaiter().GetResult();
   }

   /// <summary>Invokes an action on the PDFium thread, blocking if needed.</summary>
   public static void Invoke(Action fn) => Invoke((Func<bool>)(() => { fn(); return true; }));

   abstract class WorkItem
   {
      public CancellationToken Token;
      public abstract void Run();
      public abstract void Cancel();
   }

   sealed class WorkItem<T>(Func<T> fn) : WorkItem
   {
      /// <summary>
      /// Continuations run off the PDFium thread, so awaiting code cannot stall the loop.
      /// </summary>
      public readonly TaskCompletionSource<T> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
      public override void Run()
      {
       try { Tcs.TrySetResult(fn()); }
       catch (Exception e) { Tcs.TrySetException(e); }
      }
      public override void Cancel() => Tcs.TrySetCanceled(Token);
   }
}
