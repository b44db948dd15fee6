/*
 * Keeps a two-way, lock-guarded mapping between the COM identity pointers of live objects and
 * packed class/instance object ids. Add takes an IUnknown reference and stores it in both
 * dictionaries. Lookups and removals share one static lock, and removal drops the kept reference,
 * so each registration is balanced by a release.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using ShortDskObjectId   = System.UInt64 ;

namespace TorraVo
{
  #region ManagedShortOid
  /// <summary>
  /// This is the .NET 'C#' replacement for DiskObjectId (= managed, speaks shortOid)
  /// </summary>
  public struct ManagedShortOid
  {
    /// <summary>
    /// Equality compares the class and instance numbers alone, so an oid made on any thread finds
    /// the same dictionary entry.
    /// </summary>
    private UInt16 m_class;
    private UInt64 m_inst;
    private Int32  m_thread;

    public static ManagedShortOid NullOid()  { return new ManagedShortOid(0, 0);}

    [ return:MarshalAs(UnmanagedType.U1)]
    public bool IsNullOid()
    {
      // The thread id is ignored, so any oid with zero class and instance counts as null.
      return  (m_class == 0) && (m_inst == 0 );
    }

    public override bool Equals(Object other)
    {
      return (other is ManagedShortOid) && (((ManagedShortOid)other).m_class == m_class) && (((ManagedShortOid)other).m_inst == m_inst);
    }

    public override int GetHashCode()
    {
      return m_class.GetHashCode() ^ m_inst.GetHashCode();
    }

    /// <summary>
    /// Reads a packed id of ten bytes: the class number from the first two bytes and the instance
    /// number from the eight bytes at offset 2, so the buffer must span ten bytes.
    /// </summary>
    unsafe public ManagedShortOid( ShortDskObjectId* pOid )
    {
      m_class  = (UInt16)(*pOid);
      m_inst   = (UInt64)(*((Int64*)((byte*)pOid + 2)));
      m_thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    }

    public ManagedShortOid( Int16 classNo, UInt64 instNo)
    {
      m_class  = (UInt16)classNo;
      m_inst   = instNo;
      m_thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    }

    /// <summary>
    /// Writes the same ten-byte layout that the pointer constructor reads.
    /// </summary>
    unsafe public void GetShortDskOid(ShortDskObjectId* pOid)
    {
      *(UInt16*)pOid  = m_class;
      *((Int64*)((byte*)pOid + 2)) = (Int64)m_inst;
    }
  }
  #endregion

  public class Obj2Jom
  {
    private readonly Dictionary<ManagedShortOid, IntPtr> OidColl = new Dictionary<ManagedShortOid, IntPtr>();

    private readonly Dictionary<IntPtr, ManagedShortOid> ObjColl = new Dictionary<IntPtr, ManagedShortOid>();

    /// <summary>
    /// Being static, this one lock serializes every Obj2Jom instance.
    /// </summary>
    static private Object syncObject = new Object();
    
    public Obj2Jom()
    {
    }

    public void Add(Object obj, ManagedShortOid oid)
    {
      try
      {
        // this locking is done best if we lock it before calling 'GetIUnknownForObject'
        System.Threading.Monitor.Enter(Obj2Jom.syncObject);

        IntPtr iptr = Marshal.GetIUnknownForObject(obj);

        try
        {
          ObjColl.Add(iptr, oid);
        }
        catch (ArgumentException)
        {
          // The object is mapped already: drop the reference just taken.
          Marshal.Release(iptr);
          throw;
        }
        try
        {
          OidColl.Add(oid, iptr);
        }
        catch (ArgumentException)
        {
          // A duplicate oid replaces the old registration. Remove re-enters the same lock, which
          // Monitor allows on the owning thread, and releases the old pointer before the new one
          // is stored.
          Remove(oid);
          OidColl.Add(oid, iptr);
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(Obj2Jom.syncObject);
      }
    }

    public ManagedShortOid Get(Object obj)
    {
      ManagedShortOid oid = new ManagedShortOid(0, 0);
      if (obj == null)
        return oid;

      IntPtr iptr = Marshal.GetIUnknownForObject(obj);

      try
      {
        System.Threading.Monitor.Enter(Obj2Jom.syncObject);

        ObjColl.TryGetValue( iptr, out oid );
      }
      finally
      {
        System.Threading.Monitor.Exit(Obj2Jom.syncObject);
      }
      // Balances the reference GetIUnknownForObject took above, since only references made by Add
      // are kept.
      Marshal.Release(iptr);

      return oid; // return null/zero oid if unknown
    }

    public Object Get(ManagedShortOid oid)
    {
      if (oid.IsNullOid()) return null;

      Object retObj = null;

      IntPtr iptr = IntPtr.Zero;
      try
      {
        System.Threading.Monitor.Enter(Obj2Jom.syncObject);

        OidColl.TryGetValue(oid, out iptr);
        if (iptr != IntPtr.Zero)
        {
          // Wraps under the lock, while the registry still holds the pointer.
          retObj = Marshal.GetObjectForIUnknown(iptr);        
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(Obj2Jom.syncObject);
      }
      return retObj;
    }

    public void Remove(ManagedShortOid oid)
    {
      if (oid.IsNullOid()) return;
      
      try
      {
        System.Threading.Monitor.Enter(Obj2Jom.syncObject);

        IntPtr iptr = IntPtr.Zero;
        OidColl.TryGetValue(oid, out iptr);
        OidColl.Remove( oid );
        if (iptr != IntPtr.Zero)
        {
          ObjColl.Remove( iptr );
          Marshal.Release( iptr );
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(Obj2Jom.syncObject);
      }
    }

    public void Remove(Object obj)
    {
      if (obj == null)
        return;

      try
      {
        System.Threading.Monitor.Enter(Obj2Jom.syncObject);

        IntPtr iptr = Marshal.GetIUnknownForObject(obj);
        ManagedShortOid oid = new ManagedShortOid();
        ObjColl.TryGetValue(iptr, out oid);
        bool mapped = ObjColl.Remove(iptr);
        // The first release balances GetIUnknownForObject above; the second drops the reference
        // held since Add, which only a mapped object has.
        Marshal.Release(iptr);
        if (mapped)
          Marshal.Release(iptr);
        OidColl.Remove(oid);
      }
      finally
      {
        System.Threading.Monitor.Exit(Obj2Jom.syncObject);
      }
    }
  }
}
