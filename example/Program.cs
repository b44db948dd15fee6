// Does the host's part through the stand-in in stubs/: wraps .NET objects in TorraVo proxies, calls
// their members by name and receives an event raised on another thread.
using System;
using System.Text;
using System.Threading;
using Stubs;
using TorraVo;

unsafe class Program
{
    static void Main()
    {
        HostRuntime host = new HostRuntime();

        // The number given to each proxy is the id under which host methods are registered; the
        // timer below uses 2, as its Register call does.
        CDotNetObject builder = new CDotNetObject(1);
        builder.SetTarget(new StringBuilder("Hello"));
        DskParam* pRetn = host.NewParam();
        // Entry 0 carries the member name with its parameter types in parentheses, and the one
        // pRetn block is reused, so each result is read before the next call overwrites it.
        builder.Invoke(host.InvokeList("Append (System.String)", ", world"), pRetn);
        Console.WriteLine("Append(\", world\") = " + host.Read(pRetn) + ", the StringBuilder as a host object");
        builder.Invoke(host.InvokeList("Insert (System.Int32;System.String)", 0, ">> "), pRetn);
        // After the insert at index 0 the builder holds ">> Hello, world", so ToString returns
        // that and get_Length gives 15.
        builder.Invoke(host.InvokeList("ToString ()"), pRetn);
        Console.WriteLine("ToString() = " + host.Read(pRetn));
        builder.Invoke(host.InvokeList("get_Length"), pRetn);
        Console.WriteLine("Length = " + host.Read(pRetn));

        int calls = 0;
        using (ManualResetEvent elapsed = new ManualResetEvent(false))
        {
            host.Register(2, "timerElapsed", args =>
            {
                Console.WriteLine("host method timerElapsed(" + string.Join(", ", args) + ") on the " +
                    (Thread.CurrentThread == host.hostThread ? "host's thread" : "wrong thread"));
                // AutoReset is set to false, so the timer fires once, and only the first call
                // releases the wait.
                if (++calls == 1)
                {
                    elapsed.Set();
                }
                return null;
            });
            CDotNetObject timer = new CDotNetObject(2);
            timer.SetTarget(new System.Timers.Timer(50));
            timer.RegisterForEvent("Elapsed", "timerElapsed", true);
            ((System.Timers.Timer)timer.GetTarget()).AutoReset = false;
            ((System.Timers.Timer)timer.GetTarget()).Start();
            // The five-second limit lets the program end even if the event never reaches the host
            // method.
            elapsed.WaitOne(5000);
            timer.EndAllEvents();
            timer.DestroyObject();
        }
        builder.DestroyObject();
        Console.WriteLine("proxies destroyed");
    }
}
