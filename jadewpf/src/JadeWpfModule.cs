using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using WpfControl = System.Windows.Controls.Control;

/// <summary>The host runtime's heap, opaque here.</summary>
internal struct XHeap
{
}

internal struct ClassID
{
	internal uint bits;
}

internal struct DllHeap_Initialiser
{
}

internal unsafe partial class JadeWpfModule {
	[DllImport("jomutil", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void XHeapFree(XHeap* p0, void* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("jomutil", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern uint intlStrlen(sbyte* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern sbyte* lstrcpyA(sbyte* p0, sbyte* p1);

	[DllImport("jomutil", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* XHeapAllocate(XHeap* p0, ulong p1, [MarshalAs(UnmanagedType.U1)] bool p2);

	[DllImport("jomutil", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern XHeap* XHeapCreate(uint memorySpaceId);

	[DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
	internal static extern IntPtr LoadLibraryA(string fileName);

	[DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
	internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

	/// <summary>
	/// The address of jomutil's memory-space id, as the import table entry of that data export.
	/// </summary>
	internal unsafe static readonly void* __imp_jomutilMemorySpaceId = (void*)GetProcAddress(LoadLibraryA("jomutil"), "jomutilMemorySpaceId");

	private unsafe static XHeap* m_xheap;

	/// <summary>
	/// The module heap, made by jomutil in this module's memory space on first use.
	/// </summary>
	internal unsafe static XHeap* xheap_WPF()
	{
		if (m_xheap == null)
		{
			m_xheap = XHeapCreate(jomGetMemorySpaceId());
		}
		return m_xheap;
	}

	internal unsafe static ClassID* InitClassId(ClassID* e, uint bits)
	{
		*(int*)e = (int)bits & 16777215;
		return e;
	}

	internal static int moduleVersion_jadewpf_22_0_5()
	{
		return 2;
	}

	internal unsafe static sbyte* intlStrcpy(sbyte* str1, sbyte* str2)
	{
		return lstrcpyA(str1, str2);
	}

	internal static bool isTrue(sbyte value)
	{
		return value != 0;
	}

	/// <summary>
	/// Decides whether a value of type2 may be taken as type1. Among primitives only same-size or
	/// widening signed/unsigned pairs pass, e.g. Int32 accepts Int16, UInt16 and UInt32, and Double
	/// accepts Single.
	/// </summary>
	internal static bool CanConvertFrom(Type type1, Type type2)
	{
		bool result;
		if (type1 == type2)
		{
			result = true;
		}
		else if (type1.IsPrimitive && type2.IsPrimitive)
		{
			TypeCode typeCode = Type.GetTypeCode(type1);
			TypeCode typeCode2 = Type.GetTypeCode(type2);
			if (typeCode == typeCode2)
			{
				result = true;
			}
			else if (typeCode == TypeCode.Byte)
			{
				result = typeCode2 == TypeCode.SByte;
			}
			else if (typeCode == TypeCode.Int32)
			{
				switch (typeCode2)
				{
				default:
					result = false;
					break;
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
					result = true;
					break;
				}
			}
			else if (typeCode == TypeCode.Int64)
			{
				result = typeCode2 == TypeCode.UInt64;
			}
			else
			{
				result = typeCode == TypeCode.Double && typeCode2 == TypeCode.Single;
			}
		}
		else
		{
			result = false;
		}
		return result;
	}

	internal unsafe static sbyte* ConvertFromString(string str)
	{
		IntPtr intPtr = default(IntPtr);
		intPtr = Marshal.StringToCoTaskMemAnsi(str);
		sbyte* ptr = (sbyte*)intPtr.ToPointer();
		// The copy lives on the module heap, so callers release it with FreeBytes, not with
		// Marshal; the CoTaskMem buffer is only a staging copy and is freed here. The +1 reserves
		// room for the terminating zero byte.
		sbyte* result = (sbyte*)AllocateBytes(intlStrlen(ptr) + 1);
		lstrcpyA(result, ptr);
		Marshal.FreeCoTaskMem(intPtr);
		return result;
	}

	internal unsafe static string ConvertToString(sbyte* pStr)
	{
		return Marshal.PtrToStringAnsi((IntPtr)(void*)pStr);
	}

	internal static FrameworkElement FindControlByType(Type typ, object start)
	{
		if (start == null)
		{
			return null;
		}
		Type type = start.GetType();
		if (type.IsSubclassOf(typeof(FrameworkElement)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)start;
			// Matches the exact type only, so subclasses of typ are not returned. Because
			// IsSubclassOf excludes the type itself, a plain FrameworkElement never matches.
			if (frameworkElement.GetType() == typ)
			{
				return frameworkElement;
			}
		}
		if (start is FrameworkElement)
		{
			IEnumerator enumerator = LogicalTreeHelper.GetChildren(start as FrameworkElement).GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					object current = enumerator.Current;
					// Non-UIElement logical children, such as strings, are not searched.
					if (current is UIElement)
					{
						FrameworkElement frameworkElement2 = FindControlByType(typ, current);
						if (frameworkElement2 != null)
						{
							return frameworkElement2;
						}
					}
				}
			}
			finally
			{
				if (enumerator is IDisposable disposable)
				{
					disposable.Dispose();
				}
			}
		}
		return null;
	}

	internal static object FindFocus(object obj)
	{
		if (obj == null)
		{
			return null;
		}
		Type type = obj.GetType();
		if (type.IsSubclassOf(typeof(System.Windows.Forms.Control)))
		{
			System.Windows.Forms.Control control = (System.Windows.Forms.Control)obj;
			// The ElementHost reports Focused when its WPF content has focus, so it is skipped and
			// the search descends into Child.
			if (control.Focused && control.GetType() != typeof(ElementHost))
			{
				return control;
			}
			if (control.HasChildren)
			{
				IEnumerator enumerator = control.Controls.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						object current = enumerator.Current;
						// Children of a Forms control are always Forms controls, so the cast
						// holds.
						object obj2 = FindFocus((System.Windows.Forms.Control)current);
						if (obj2 != null)
						{
							return obj2;
						}
					}
				}
				finally
				{
					if (enumerator is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
			}
			// Reached only when no Forms child holds focus.
			if (control.GetType() == typeof(ElementHost) && ((ElementHost)(object)control).Child != null)
			{
				object obj3 = FindFocus(((ElementHost)(object)control).Child);
				if (obj3 != null)
				{
					return obj3;
				}
			}
			return null;
		}
		Type type2 = obj.GetType();
		if (type2.IsSubclassOf(typeof(WpfControl)))
		{
			WpfControl wpfControl = (WpfControl)obj;
			if (wpfControl.IsFocused)
			{
				return wpfControl;
			}
		}
		Type type3 = obj.GetType();
		if (type3.IsSubclassOf(typeof(DependencyObject)))
		{
			IEnumerator enumerator2 = LogicalTreeHelper.GetChildren((DependencyObject)obj).GetEnumerator();
			try
			{
				while (enumerator2.MoveNext())
				{
					object current2 = enumerator2.Current;
					object obj4 = FindFocus(current2);
					if (obj4 != null)
					{
						return obj4;
					}
				}
			}
			finally
			{
				if (enumerator2 is IDisposable disposable2)
				{
					disposable2.Dispose();
				}
			}
		}
		return null;
	}

	internal static FrameworkElement FindLogicalName(string name, object visual)
	{
		if (visual == null)
		{
			return null;
		}
		Type type = visual.GetType();
		if (type.IsSubclassOf(typeof(FrameworkElement)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)visual;
			if (frameworkElement.Name == name)
			{
				return frameworkElement;
			}
			// FindName searches this element's name scope, which can reach elements that the
			// logical tree walk below would not.
			object obj = frameworkElement.FindName(name);
			if (obj != null)
			{
				Type type2 = obj.GetType();
				if (type2.IsSubclassOf(typeof(FrameworkElement)))
				{
					return (FrameworkElement)obj;
				}
			}
			IEnumerator enumerator = LogicalTreeHelper.GetChildren(frameworkElement).GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					object current = enumerator.Current;
					FrameworkElement frameworkElement2 = FindLogicalName(name, current);
					if (frameworkElement2 != null)
					{
						return frameworkElement2;
					}
				}
			}
			finally
			{
				if (enumerator is IDisposable disposable)
				{
					disposable.Dispose();
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Walks Windows Forms and WPF trees together to find the next tab stop after focus. For
	/// forward moves, startIndx is the current TabIndex and endIndx shrinks to the smallest larger
	/// index seen. For example, with start 3 and candidates 7 then 5, endIndx ends at 5. Backward
	/// moves raise startIndx instead. Returns true once the search can stop early.
	/// </summary>
	internal static bool FindNextFocus(System.Windows.Forms.Control @base, object focus, object obj, bool bForward, ref int startIndx, ref int endIndx, ref object nextFocus, ref bool bPassedFocus)
	{
		if (obj == focus)
		{
			bPassedFocus = true;
			// Going backward, a candidate already found with the same index as the focused control
			// precedes it in tree order, so the search can stop.
			if (nextFocus != null && !bForward && startIndx == endIndx)
			{
				return true;
			}
		}
		int num = 0;
		bool canTakeFocus = false;
		System.Windows.Forms.Control control = null;
		Type type = obj.GetType();
		if (type.IsSubclassOf(typeof(WpfControl)))
		{
			WpfControl wpfControl = (WpfControl)obj;
			num = wpfControl.TabIndex;
			// ListBoxItem entries are excluded so tabbing leaves a list instead of stepping
			// through its items.
			canTakeFocus = wpfControl.IsTabStop && wpfControl.Focusable && wpfControl.GetType() != typeof(ListBoxItem) && !wpfControl.GetType().IsSubclassOf(typeof(ListBoxItem));
		}
		else if (obj.GetType().IsSubclassOf(typeof(System.Windows.Forms.Control)))
		{
			control = (System.Windows.Forms.Control)obj;
			num = control.TabIndex;
			// An ElementHost never takes focus itself; its hosted WPF child is searched further
			// down instead.
			canTakeFocus = control.TabStop && control.CanFocus && control.GetType() != typeof(ElementHost);
		}
		if (canTakeFocus && obj != focus && obj != (object)@base)
		{
			// int.MaxValue is ranked as 0, putting such controls at the front of the tab order.
			num = ((num != int.MaxValue) ? num : 0);
			if (bForward)
			{
				if (num > startIndx && num < endIndx)
				{
					nextFocus = obj;
					endIndx = num;
				}
				// Same index as the focused control counts only when it comes after it in tree
				// order, and ends the search at once.
				if (num == startIndx && bPassedFocus)
				{
					nextFocus = obj;
					endIndx = num;
					return true;
				}
			}
			else
			{
				if (num >= startIndx && num < endIndx)
				{
					nextFocus = obj;
					startIndx = num;
				}
				// Same index as endIndx before reaching the focused control is the nearest earlier
				// sibling in tree order; later matches keep overwriting it.
				if (num == endIndx && !bPassedFocus)
				{
					nextFocus = obj;
					startIndx = num;
				}
			}
		}
		if (control != null)
		{
			if (control.HasChildren)
			{
				foreach (System.Windows.Forms.Control child in control.Controls)
				{
					if (FindNextFocus(@base, focus, child, bForward, ref startIndx, ref endIndx, ref nextFocus, ref bPassedFocus))
					{
						return true;
					}
				}
			}
			// WPF content inside an ElementHost is reached through Child, not through Controls.
			if (control.GetType() == typeof(ElementHost) && ((ElementHost)(object)control).Child != null && FindNextFocus(@base, focus, ((ElementHost)(object)control).Child, bForward, ref startIndx, ref endIndx, ref nextFocus, ref bPassedFocus))
			{
				return true;
			}
		}
		Type type4 = obj.GetType();
		if (type4.IsSubclassOf(typeof(DependencyObject)))
		{
			foreach (object child in LogicalTreeHelper.GetChildren((DependencyObject)obj))
			{
				if (FindNextFocus(@base, focus, child, bForward, ref startIndx, ref endIndx, ref nextFocus, ref bPassedFocus))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Climbs logical parents until it finds a WPF control with a usable name. Template parts named
	/// PART_ContentHost are passed over. Returns null at the root or for a non-DependencyObject.
	/// </summary>
	internal static FrameworkElement FindLogicalWithName(object source)
	{
		if (source == null)
		{
			return null;
		}
		Type type = source.GetType();
		if (type.IsSubclassOf(typeof(WpfControl)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)source;
			if (frameworkElement.Name.Length > 0)
			{
				string text = "PART_ContentHost";
				if (frameworkElement.Name != text)
				{
					return frameworkElement;
				}
			}
		}
		object obj;
		if (source.GetType().IsSubclassOf(typeof(DependencyObject)))
		{
			obj = LogicalTreeHelper.GetParent((DependencyObject)source);
		}
		else
		{
			obj = null;
		}
		if (obj == null)
		{
			return null;
		}
		return FindLogicalWithName(obj);
	}

	/// <summary>
	/// obj must not be null; non-FrameworkElement children are listed by type only, without
	/// recursing.
	/// </summary>
	internal static void ListLogicalTree(object obj, int indent)
	{
		Type type = obj.GetType();
		if (type.IsSubclassOf(typeof(FrameworkElement)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)obj;
			string name = frameworkElement.Name;
			ListEntry("Logical Type: " + frameworkElement.GetType() + ", Name: " + name, indent);
			foreach (object child in LogicalTreeHelper.GetChildren(frameworkElement))
			{
				ListLogicalTree(child, indent + 1);
			}
		}
		else
		{
			Type type2 = obj.GetType();
			ListEntry("Logical Type: " + type2, indent);
		}
	}

	internal static void ListEntry(string text, int indent)
	{
		TorraVo.Global.Log(new string(' ', indent * 2) + text);
	}

	internal static void ListVisualTree(Visual v, int indent)
	{
		string text = null;
		Type type = v.GetType();
		if (type.IsSubclassOf(typeof(FrameworkElement)))
		{
			text = ((FrameworkElement)(object)v).Name;
		}
		string text2;
		if (text != null)
		{
			text2 = ", Name: " + text;
		}
		else
		{
			text2 = "";
		}
		string str = v.GetType().ToString();
		ListEntry("Visual Type: " + str + text2, indent);
		int num = default(int);
		num = 0;
		// The loop body runs before the count test, so this guard keeps childless visuals from
		// calling GetChild(0).
		if (0 < VisualTreeHelper.GetChildrenCount((DependencyObject)v))
		{
			int num2 = indent + 1;
			while (true)
			{
				ListVisualTree((Visual)(object)VisualTreeHelper.GetChild((DependencyObject)v, num), num2);
				num++;
				if (num >= VisualTreeHelper.GetChildrenCount((DependencyObject)v))
				{
					break;
				}
			}
		}
	}

	internal unsafe static uint jomGetMemorySpaceId()
	{
		return *(uint*)__imp_jomutilMemorySpaceId;
	}

	/// <summary>
	/// Calling xheap_WPF here makes sure the module heap exists before the first allocation.
	/// </summary>
	internal unsafe static DllHeap_Initialiser* InitialiseDllHeap(DllHeap_Initialiser* e)
	{
		xheap_WPF();
		return e;
	}

	/// <summary>
	/// The new/delete pair and AllocateBytes/FreeBytes share the same heap, so memory from either
	/// allocator may be released by either free routine.
	/// </summary>
	internal unsafe static void* @new(ulong nBytes)
	{
		return XHeapAllocate(xheap_WPF(), nBytes, false);
	}

	internal unsafe static void delete(void* ptr)
	{
		XHeapFree(xheap_WPF(), ptr);
	}

	internal unsafe static void* AllocateBytes(ulong nBytes)
	{
		return XHeapAllocate(xheap_WPF(), nBytes, false);
	}

	internal unsafe static void FreeBytes(void* ptr)
	{
		XHeapFree(xheap_WPF(), ptr);
	}
}
