/*
 * Tests the life of a proxy, from binding a target to destroying it, for both object and control
 * proxies. It also tests calls into a target by method name or token, the delivery of target
 * events to host handlers, and error reporting. Adder, Source and FailingDispose serve as targets.
 * Logged captures what the proxy writes to Console.Error, so tests can check that an error code
 * was logged as well as returned.
 */
using System;
using System.IO;
using System.Threading;
using Stubs;
using TorraVo;
using Xunit;

// The host's entry points and the proxy maps are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Two Add overloads force the invoke tests to pick one by metadata token or by signature text.
/// </summary>
public class Adder
{
    /// <summary>
    /// The new total is both returned and written back through ref: amount 5 with total 10 gives
    /// 15.
    /// </summary>
    public int Add(int amount, ref int total)
    {
        total += amount;
        return total;
    }

    /// <summary>
    /// Adding 100 makes this overload's result easy to tell apart: an input of 1 gives 101.
    /// </summary>
    public int Add(int amount)
    {
        return amount + 100;
    }
}

public class Source
{
    public event Action<Source, string> Fired;

    public void Fire(string text)
    {
        // When no handler is attached, firing does nothing.
        Fired?.Invoke(this, text);
    }
}

/// <summary>
/// A target whose disposal always throws, used to check that DestroyObject logs the failure instead
/// of letting it escape.
/// </summary>
public class FailingDispose : IDisposable
{
    public void Dispose()
    {
        throw new InvalidOperationException("cannot dispose");
    }
}

public unsafe class ProxyTests
{
    /// <summary>
    /// Created once and shared with ConversionTests.
    /// </summary>
    internal static readonly HostRuntime Host = new HostRuntime();

    /// <summary>
    /// Swaps Console.Error for a StringWriter and restores it in finally, even if the action
    /// throws, then returns the captured text.
    /// </summary>
    internal static string Logged(Action action)
    {
        TextWriter old = Console.Error;
        StringWriter log = new StringWriter();
        Console.SetError(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetError(old);
        }
        return log.ToString();
    }

    [Fact]
    public void ProxyLifecycle()
    {
        CDotNetObject proxy = new CDotNetObject(101);
        object target = new object();
        proxy.SetTarget(target);
        // Setting the oid also registers the target in the object mapper under that oid.
        proxy.SetJadeOid(new ManagedShortOid(9, 1));
        Assert.Same(proxy, Global.GetGlobals().g_Id2Proxy[101]);
        Assert.Same(target, proxy.GetTarget());
        Assert.Same(target, Global.GetGlobals().g_ObjectMapper.Get(new ManagedShortOid(9, 1)));

        // Destroying removes the id entry, and the mapper then gives a null oid for the target.
        proxy.DestroyObject();
        Assert.False(Global.GetGlobals().g_Id2Proxy.ContainsKey(101));
        Assert.True(Global.GetGlobals().g_ObjectMapper.Get(target).IsNullOid());

        CDotNetObject failing = new CDotNetObject(102);
        failing.SetTarget(new FailingDispose());
        // The exception from Dispose shows up in the log as 14584 and is not rethrown.
        Assert.Contains("14584", Logged(failing.DestroyObject));
    }

    [Fact]
    public void ControlProxyGivesHostedControl()
    {
        // Control proxies are kept in their own map, apart from object proxies.
        CDotNetControl proxy = new CDotNetControl(103);
        System.Windows.Forms.Button button = new System.Windows.Forms.Button();
        proxy.SetTarget(button);
        Assert.Same(proxy, Global.GetGlobals().g_ControlId2Proxy[103]);
        Assert.Same(button, proxy.GetHostedControl());

        // Destroying a control proxy also disposes the hosted control.
        proxy.DestroyObject();
        Assert.False(Global.GetGlobals().g_ControlId2Proxy.ContainsKey(103));
        Assert.True(button.IsDisposed);
    }

    [Fact]
    public void InvokeByName()
    {
        CDotNetObject proxy = new CDotNetObject(104);
        proxy.SetTarget(new Adder());
        DskParam* pRetn = Host.NewParam();
        // The token selects the overload that takes int and ref int.
        int token = typeof(Adder).GetMethod("Add", new[] { typeof(int), typeof(int).MakeByRefType() }).MetadataToken;
        // The Io entry carries 10 as the by-ref total.
        DskParam* pParams = Host.InvokeList("Add " + token, 5, new Io { value = 10 });

        Assert.Equal(0, proxy.Invoke(pParams, pRetn));
        Assert.Equal(15, Host.Read(pRetn));
        // The written-back total of 15 appears in the parameter list as well as in the return
        // value.
        Assert.Equal(15, Host.ReadEntry(pParams, 4));

        Assert.Equal(0, proxy.Invoke(Host.InvokeList("Add (System.Int32)", 1), pRetn));
        Assert.Equal(101, Host.Read(pRetn));

        // An unknown method name returns 14574 and also logs it.
        string log = Logged(() => Assert.Equal(14574, proxy.Invoke(Host.InvokeList("Subtract", 1), pRetn)));
        Assert.Contains("14574", log);
        // Too many arguments give 14576, and a string where an int is expected gives 14575.
        Assert.Equal(14576, proxy.Invoke(Host.InvokeList("Add (System.Int32)", 1, 2), pRetn));
        Assert.Equal(14575, proxy.Invoke(Host.InvokeList("Add (System.Int32)", "one"), pRetn));
        proxy.DestroyObject();
    }

    [Fact]
    public void EventsReachTheHost()
    {
        CDotNetObject proxy = new CDotNetObject(105);
        Source source = new Source();
        proxy.SetTarget(source);
        object[] received = null;
        Thread calledOn = null;
        // The handler records the arguments and the thread it ran on, so the test can check both.
        Host.Register(105, "Fired", args =>
        {
            received = args;
            calledOn = Thread.CurrentThread;
            return null;
        });

        // Hooks the target's Fired event on the host's behalf.
        Assert.Equal(0, proxy.ImplementedEvents(Host.List("Fired"), null));
        Assert.NotNull(proxy.FindEvent("Fired"));
        source.Fire("here");
        // The sender reaches the host as a HostOid, while the text is passed through unchanged.
        HostOid sourceOid = (HostOid)received[0];
        Assert.Equal(new object[] { sourceOid, "here" }, received);
        Assert.Same(Thread.CurrentThread, calledOn);

        // Firing on the test thread ran the handler on that same thread, but a fire from another
        // thread reaches the handler on Host.hostThread.
        Thread other = new Thread(() => source.Fire("there"));
        other.Start();
        other.Join();
        Assert.Equal(new object[] { sourceOid, "there" }, received);
        Assert.Same(Host.hostThread, calledOn);

        received = null;
        // A disabled event stays registered but delivers nothing.
        proxy.FindEvent("Fired").enabled = false;
        source.Fire("disabled");
        Assert.Null(received);

        proxy.UnRegisterForEvent("Fired");
        proxy.RegisterForEvent("Fired", "Fired", true);
        // EndAllEvents removes the re-registered event as well, so nothing is delivered and
        // FindEvent returns null.
        proxy.EndAllEvents();
        source.Fire("gone");
        Assert.Null(received);
        Assert.Null(proxy.FindEvent("Fired"));
        proxy.DestroyObject();
    }

    [Fact]
    public void ReportErrorLogsAndReturnsTheNumber()
    {
        CDotNetObject proxy = new CDotNetObject(106);
        int result = 0;
        // ReportError returns the number it is given and logs the number, the item and the
        // exception message.
        string log = Logged(() => result = proxy.ReportError(new Exception("broken"), 14579, "item", "extra"));
        Assert.Equal(14579, result);
        Assert.Contains("14579", log);
        Assert.Contains("item", log);
        Assert.Contains("broken", log);
        proxy.DestroyObject();
    }
}
