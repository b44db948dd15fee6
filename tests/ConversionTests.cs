/*
 * Tests the conversions between managed values and the host's parameter records. It covers writing
 * boxed values, a target's color and font, and reading records back as a requested type. It also
 * covers object parameters that go through the global object mapper, the packing of short oids
 * into ten bytes, and string round trips through a character pointer. Each proxy test destroys its
 * proxy at the end, so later tests see no leftover entries.
 */
using System;
using System.Drawing;
using Stubs;
using TorraVo;
using Xunit;

public unsafe class ConversionTests
{
    /// <summary>
    /// Reuses the single host runtime created in ProxyTests rather than starting a second one.
    /// </summary>
    static readonly HostRuntime Host = ProxyTests.Host;

    [Fact]
    public void GetBoxedWritesEachFormat()
    {
        // Each value has a different type, so every format GetBoxed supports is written and then
        // read back unchanged through the host.
        object[] values = { true, (byte)7, 42, 1234567890123L, 2.5, 12.34m, 'x', "text", new DateTime(2026, 12, 18, 10, 30, 0), new byte[] { 1, 2, 3 } };
        // Ids in the 200 range keep these proxies apart from the ProxyTests ids in the
        // process-wide proxy map.
        CDotNetObject proxy = new CDotNetObject(201);
        foreach (object value in values)
        {
            DskParam* dp = Host.NewParam();
            proxy.SetTarget(value);
            Assert.Equal(0, proxy.GetBoxed(dp));
            Assert.Equal(value, Host.Read(dp));
        }

        // A plain object has no matching format, so GetBoxed returns 14579 instead of 0.
        proxy.SetTarget(new object());
        Assert.Equal(14579, proxy.GetBoxed(Host.NewParam()));
        proxy.DestroyObject();
    }

    [Fact]
    public void ColorAndFontOfTheTarget()
    {
        CDotNetObject proxy = new CDotNetObject(202);
        proxy.SetTarget(Color.FromArgb(1, 2, 3));
        uint color;
        Assert.Equal(0, proxy.GetColor(&color));
        // Red lands in the low byte and blue in the high byte: 1, 2, 3 become 0x030201.
        Assert.Equal(0x030201u, color);

        proxy.SetTarget(new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold | FontStyle.Underline));
        string name = null;
        float size = 0;
        // Italic and strikeout start true, so the assertions prove GetFont overwrites them with
        // false.
        bool bold = false, italic = true, strikeout = true, underline = false;
        Assert.Equal(0, proxy.GetFont(ref name, ref size, ref bold, ref italic, ref strikeout, ref underline));
        Assert.Equal(12, size);
        Assert.True(bold && underline && !italic && !strikeout);

        proxy.SetTarget("no font");
        Assert.Equal(14579, proxy.GetFont(ref name, ref size, ref bold, ref italic, ref strikeout, ref underline));
        proxy.DestroyObject();
    }

    [Fact]
    public void FromDskParamRefusesAFormatThatCannotBecomeTheType()
    {
        // No object-creation callback is needed here because none of these records holds an
        // object.
        TorraVo.Convert converter = new TorraVo.Convert(null);
        long boolean = Host.List(true)->pval[0];
        long text = Host.List("text")->pval[0];
        object value = null;

        // A boolean record widens to long as 1, but it cannot become a DateTime, and text cannot
        // become an int.
        converter.FromDskParam(ref value, typeof(long), boolean);
        Assert.Equal(1L, value);
        DataConversionException ex = Assert.Throws<DataConversionException>(() => converter.FromDskParam(ref value, typeof(DateTime), boolean));
        Assert.Contains("Boolean", ex.Message);
        Assert.Throws<DataConversionException>(() => converter.FromDskParam(ref value, typeof(int), text));
        // An integer becomes an enum by value, so 3 gives Wednesday.
        converter.FromDskParam(ref value, typeof(DayOfWeek), Host.List(3)->pval[0]);
        Assert.Equal(DayOfWeek.Wednesday, value);
    }

    [Fact]
    public void ObjectParamsThroughTheMapping()
    {
        CDotNetObject proxy = new CDotNetObject(203);
        // CreateJomObject is the callback the converter uses to create a host object for a managed
        // object with no mapping yet.
        TorraVo.Convert converter = new TorraVo.Convert(proxy.CreateJomObject);
        object unmapped = new Version(1, 2);
        DskParam* dp = Host.NewParam();

        converter.ToDskParam(unmapped, dp);
        HostOid oid = (HostOid)Host.Read(dp);
        Assert.NotEqual(0, oid.instance);

        object value = null;
        converter.FromDskParam(ref value, typeof(Version), Host.List(oid)->pval[0]);
        Assert.Same(unmapped, value);
        object fromAnotherThread = null;
        // The lookup from a second thread finds the same instance, so the mapping is shared across
        // threads.
        System.Threading.Thread lookup = new System.Threading.Thread(() => converter.FromDskParam(ref fromAnotherThread, typeof(Version), Host.List(oid)->pval[0]));
        lookup.Start();
        lookup.Join();
        Assert.Same(unmapped, fromAnotherThread);
        // A default HostOid maps to no object and reads back as null.
        converter.FromDskParam(ref value, typeof(Version), Host.List(new HostOid())->pval[0]);
        Assert.Null(value);

        // Writing the same object again gives the same oid instead of creating a second host
        // object.
        converter.ToDskParam(unmapped, dp);
        Assert.Equal(oid, Host.Read(dp));
        // The mapping is global, so the test removes its entry to keep it from leaking into other
        // tests.
        Global.GetGlobals().g_ObjectMapper.Remove(unmapped);
        proxy.DestroyObject();
    }

    [Fact]
    public void ShortOidPacksTenBytes()
    {
        byte* buffer = stackalloc byte[10];
        // Bytes 0 to 1 hold -2 as 0xfe 0xff, and bytes 2 to 9 hold the long with its low byte
        // first.
        new ManagedShortOid(-2, 0x0102030405060708).GetShortDskOid((ulong*)buffer);
        Assert.Equal(0xfe, buffer[0]);
        Assert.Equal(0xff, buffer[1]);
        Assert.Equal(0x08, buffer[2]);
        Assert.Equal(0x01, buffer[9]);
        Assert.Equal(new ManagedShortOid(-2, 0x0102030405060708), new ManagedShortOid((ulong*)buffer));
        Assert.True(ManagedShortOid.NullOid().IsNullOid());
        Assert.Null(Global.GetGlobals().g_ObjectMapper.Get(ManagedShortOid.NullOid()));
    }

    [Fact]
    public void StringsBetweenCharPointerAndString()
    {
        using (StringConverter managed = new StringConverter("héllo"))
        {
            // The non-ASCII character checks that the text survives both directions unchanged.
            Assert.Equal("héllo", StringConverter.CharacterToString(managed.AsCharacter()));
            Assert.Equal("héllo", new StringConverter(managed.AsCharacter()).AsString());
            managed.Dispose();
        }
    }
}
