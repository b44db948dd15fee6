/*
 * Bridges managed WPF and WinForms code to a native heap and walks their UI trees. When the type
 * is initialised, it finds jomutil's exported memory-space id with LoadLibraryA and
 * GetProcAddress. xheap_WPF later uses that id to create one module heap, shared by every allocate
 * and free helper here. ConvertFromString copies managed text into that heap as a null-terminated
 * ANSI string, which the caller releases with FreeBytes. The tree helpers search recursively
 * through WinForms child controls, ElementHost content and the WPF logical tree, to find elements
 * by type, name or focus, or to pick the next tab stop. The List helpers write an indented dump of
 * a tree through TorraVo.Global.Log.
 */
using System;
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
	/// <summary>
	/// Only the low 24 bits are kept when this is set through InitClassId.
	/// </summary>
	internal uint bits;
}

internal struct DllHeap_Initialiser
{
}

internal unsafe partial class JadeWpfModule {
	[DllImport("jomutil", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void XHeapFree(XHeap* heap, void* ptr);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("jomutil", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern uint intlStrlen(sbyte* str);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern sbyte* lstrcpyA(sbyte* dest, sbyte* src);

	/// <summary>
	/// The third argument is marshalled as a one-byte bool, and every caller in this class passes
	/// false.
	/// </summary>
	[DllImport("jomutil", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* XHeapAllocate(XHeap* heap, ulong nBytes, [MarshalAs(UnmanagedType.U1)] bool p2);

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

	/// <summary>
	/// Starts as null and is filled on the first call to xheap_WPF, after which all the allocation
	/// and free helpers reuse it.
	/// </summary>
	private unsafe static XHeap* m_xheap;

	/// <summary>
	/// The module heap, made by jomutil in this module's memory space on first use.
	/// </summary>
	internal unsafe static XHeap* xheap_WPF()
	{
		if (m_xheap == null)
		{
			// Reading the memory-space id dereferences __imp_jomutilMemorySpaceId, which the
			// static initializer sets before any static method here runs.
			m_xheap = XHeapCreate(jomGetMemorySpaceId());
		}
		return m_xheap;
	}

	internal unsafe static ClassID* InitClassId(ClassID* e, uint bits)
	{
		// Masking with 16777215 keeps the low 24 bits, so 0x12345678 is stored as 0x345678.
		e->bits = bits & 16777215;
		return e;
	}

	internal static int moduleVersion_jadewpf_22_0_5()
	{
		return 2;
	}

	internal unsafe static sbyte* intlStrcpy(sbyte* str1, sbyte* str2)
	{
		// dest must have room for all of str2 plus its terminating zero byte, because the copy
		// includes that byte.
		return lstrcpyA(str1, str2);
	}

	internal static bool isTrue(sbyte value)
	{
		// Any non-zero byte counts as true, so both 1 and -1 give true.
		return value != 0;
	}

	/// <summary>
	/// Returns true for identical types, for primitives with the same TypeCode, and for these pairs
	/// only: Byte from SByte, Int32 from Int16, UInt16 or UInt32, Int64 from UInt64, and Double
	/// from Single. The check is one-way, so (int, ushort) is true while (ushort, int) is false.
	/// Distinct non-primitive types are always false.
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
			TypeCode typeCode1 = Type.GetTypeCode(type1);
			TypeCode typeCode2 = Type.GetTypeCode(type2);
			if (typeCode1 == typeCode2)
			{
				result = true;
			}
			else if (typeCode1 == TypeCode.Byte)
			{
				result = typeCode2 == TypeCode.SByte;
			}
			else if (typeCode1 == TypeCode.Int32)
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
			else if (typeCode1 == TypeCode.Int64)
			{
				result = typeCode2 == TypeCode.UInt64;
			}
			else
			{
				result = typeCode1 == TypeCode.Double && typeCode2 == TypeCode.Single;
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
		// The ANSI copy is a temporary CoTaskMem block, used only to measure the string and copy
		// it into the module heap.
		IntPtr intPtr = Marshal.StringToCoTaskMemAnsi(str);
		sbyte* ptr = (sbyte*)intPtr.ToPointer();
		// One extra byte holds the terminator, so "abc" takes 4 bytes. The caller owns the block
		// and releases it with FreeBytes.
		sbyte* result = (sbyte*)AllocateBytes(intlStrlen(ptr) + 1);
		lstrcpyA(result, ptr);
		Marshal.FreeCoTaskMem(intPtr);
		return result;
	}

	internal unsafe static string ConvertToString(sbyte* pStr)
	{
		// Reads up to the first zero byte. A null pointer yields a null string.
		return Marshal.PtrToStringAnsi((IntPtr)pStr);
	}

	/// <summary>
	/// Searches depth-first and in preorder for an element whose runtime type equals typ exactly,
	/// so a subclass of typ does not match. Children that are not UIElements, such as plain strings
	/// in content, are skipped.
	/// </summary>
	internal static FrameworkElement FindControlByType(Type typ, object start)
	{
		if (start == null)
		{
			return null;
		}
		if (start.GetType().IsSubclassOf(typeof(FrameworkElement)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)start;
			if (frameworkElement.GetType() == typ)
			{
				return frameworkElement;
			}
		}
		if (start is FrameworkElement)
		{
			foreach (object child in LogicalTreeHelper.GetChildren(start as FrameworkElement))
			{
				if (child is UIElement)
				{
					FrameworkElement found = FindControlByType(typ, child);
					if (found != null)
					{
						return found;
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the first focused control found in tree order. A WinForms control is never passed to
	/// the WPF checks below, and WPF controls count as focused through IsFocused.
	/// </summary>
	internal static object FindFocus(object obj)
	{
		if (obj == null)
		{
			return null;
		}
		if (obj.GetType().IsSubclassOf(typeof(System.Windows.Forms.Control)))
		{
			System.Windows.Forms.Control control = (System.Windows.Forms.Control)obj;
			// An ElementHost itself is not reported, even when it holds focus, because the focused
			// element is looked for inside its hosted content.
			if (control.Focused && control.GetType() != typeof(ElementHost))
			{
				return control;
			}
			if (control.HasChildren)
			{
				foreach (System.Windows.Forms.Control child in control.Controls)
				{
					object found = FindFocus(child);
					if (found != null)
					{
						return found;
					}
				}
			}
			// Hosted WPF content does not appear in Controls, so it is searched separately through
			// Child.
			if (control.GetType() == typeof(ElementHost) && ((ElementHost)control).Child != null)
			{
				object found = FindFocus(((ElementHost)control).Child);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}
		if (obj.GetType().IsSubclassOf(typeof(WpfControl)))
		{
			WpfControl wpfControl = (WpfControl)obj;
			if (wpfControl.IsFocused)
			{
				return wpfControl;
			}
		}
		if (obj.GetType().IsSubclassOf(typeof(DependencyObject)))
		{
			foreach (object child in LogicalTreeHelper.GetChildren((DependencyObject)obj))
			{
				object found = FindFocus(child);
				if (found != null)
				{
					return found;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Each FrameworkElement is tested three ways, in order: its own Name, then FindName in its
	/// namescope, then a recursion into its logical children. A node that is not a FrameworkElement
	/// ends that branch.
	/// </summary>
	internal static FrameworkElement FindLogicalName(string name, object visual)
	{
		if (visual == null)
		{
			return null;
		}
		if (visual.GetType().IsSubclassOf(typeof(FrameworkElement)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)visual;
			if (frameworkElement.Name == name)
			{
				return frameworkElement;
			}
			object obj = frameworkElement.FindName(name);
			if (obj != null)
			{
				// A FindName hit that is not a FrameworkElement is ignored, and the search goes on
				// into the children.
				if (obj.GetType().IsSubclassOf(typeof(FrameworkElement)))
				{
					return (FrameworkElement)obj;
				}
			}
			foreach (object child in LogicalTreeHelper.GetChildren(frameworkElement))
			{
				FrameworkElement found = FindLogicalName(name, child);
				if (found != null)
				{
					return found;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Walks the trees in the same order as FindFocus and narrows the window between startIndx and
	/// endIndx to choose the next tab stop. Going forward, it keeps the smallest tabIndex strictly
	/// inside the window: with startIndx=2 and endIndx=int.MaxValue, a candidate at 5 sets endIndx
	/// to 5, a later one at 3 sets it to 3, and one at 7 is ignored. Going backward, it raises
	/// startIndx toward the largest candidate below endIndx. A return of true stops the whole
	/// recursion.
	/// </summary>
	internal static bool FindNextFocus(System.Windows.Forms.Control @base, object focus, object obj, bool bForward, ref int startIndx, ref int endIndx, ref object nextFocus, ref bool bPassedFocus)
	{
		// bPassedFocus tells later candidates that share the focus's tab index that they come
		// after it in tree order.
		if (obj == focus)
		{
			bPassedFocus = true;
			// Going backward, a candidate already chosen when the walk reaches the focus is final,
			// provided the window has closed to a single index.
			if (nextFocus != null && !bForward && startIndx == endIndx)
			{
				return true;
			}
		}
		int tabIndex = 0;
		bool canTakeFocus = false;
		System.Windows.Forms.Control control = null;
		if (obj.GetType().IsSubclassOf(typeof(WpfControl)))
		{
			WpfControl wpfControl = (WpfControl)obj;
			tabIndex = wpfControl.TabIndex;
			// ListBoxItem and its subclasses never become tab candidates.
			canTakeFocus = wpfControl.IsTabStop && wpfControl.Focusable && wpfControl.GetType() != typeof(ListBoxItem) && !wpfControl.GetType().IsSubclassOf(typeof(ListBoxItem));
		}
		else if (obj.GetType().IsSubclassOf(typeof(System.Windows.Forms.Control)))
		{
			control = (System.Windows.Forms.Control)obj;
			tabIndex = control.TabIndex;
			canTakeFocus = control.TabStop && control.CanFocus && control.GetType() != typeof(ElementHost);
		}
		if (canTakeFocus && obj != focus && obj != @base)
		{
			// A tabIndex of int.MaxValue is ranked as 0.
			tabIndex = ((tabIndex != int.MaxValue) ? tabIndex : 0);
			if (bForward)
			{
				if (tabIndex > startIndx && tabIndex < endIndx)
				{
					nextFocus = obj;
					endIndx = tabIndex;
				}
				// When the focus has already been passed, the first control with the same tab
				// index wins at once.
				if (tabIndex == startIndx && bPassedFocus)
				{
					nextFocus = obj;
					endIndx = tabIndex;
					return true;
				}
			}
			else
			{
				if (tabIndex >= startIndx && tabIndex < endIndx)
				{
					nextFocus = obj;
					startIndx = tabIndex;
				}
				// Before the focus is reached, each control with the same tab index replaces the
				// last one, so the nearest one before the focus is kept.
				if (tabIndex == endIndx && !bPassedFocus)
				{
					nextFocus = obj;
					startIndx = tabIndex;
				}
			}
		}
		// The descent order is WinForms children first, then ElementHost content, then logical
		// children, matching FindFocus.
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
			if (control.GetType() == typeof(ElementHost) && ((ElementHost)control).Child != null && FindNextFocus(@base, focus, ((ElementHost)control).Child, bForward, ref startIndx, ref endIndx, ref nextFocus, ref bPassedFocus))
			{
				return true;
			}
		}
		if (obj.GetType().IsSubclassOf(typeof(DependencyObject)))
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
	/// Climbs the logical parents until it reaches a WPF Control that has a non-empty Name other
	/// than "PART_ContentHost". It returns null at the root, or when it meets an object that is not
	/// a DependencyObject.
	/// </summary>
	internal static FrameworkElement FindLogicalWithName(object source)
	{
		if (source == null)
		{
			return null;
		}
		if (source.GetType().IsSubclassOf(typeof(WpfControl)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)source;
			if (frameworkElement.Name.Length > 0)
			{
				if (frameworkElement.Name != "PART_ContentHost")
				{
					return frameworkElement;
				}
			}
		}
		object parent;
		if (source.GetType().IsSubclassOf(typeof(DependencyObject)))
		{
			parent = LogicalTreeHelper.GetParent((DependencyObject)source);
		}
		else
		{
			parent = null;
		}
		if (parent == null)
		{
			return null;
		}
		return FindLogicalWithName(parent);
	}

	internal static void ListLogicalTree(object obj, int indent)
	{
		// Only FrameworkElements are descended into. Any other node is logged by its type alone
		// and ends its branch.
		if (obj.GetType().IsSubclassOf(typeof(FrameworkElement)))
		{
			FrameworkElement frameworkElement = (FrameworkElement)obj;
			ListEntry("Logical Type: " + frameworkElement.GetType() + ", Name: " + frameworkElement.Name, indent);
			foreach (object child in LogicalTreeHelper.GetChildren(frameworkElement))
			{
				ListLogicalTree(child, indent + 1);
			}
		}
		else
		{
			ListEntry("Logical Type: " + obj.GetType(), indent);
		}
	}

	internal static void ListEntry(string text, int indent)
	{
		// Indents two spaces per level, so an indent of 3 gives 6 leading spaces.
		TorraVo.Global.Log(new string(' ', indent * 2) + text);
	}

	internal static void ListVisualTree(Visual v, int indent)
	{
		string name = null;
		if (v.GetType().IsSubclassOf(typeof(FrameworkElement)))
		{
			name = ((FrameworkElement)v).Name;
		}
		string nameText;
		if (name != null)
		{
			nameText = ", Name: " + name;
		}
		else
		{
			nameText = "";
		}
		ListEntry("Visual Type: " + v.GetType() + nameText, indent);
		// Every visual child is logged one level deeper, whether or not it is a FrameworkElement.
		for (int index = 0; index < VisualTreeHelper.GetChildrenCount(v); index++)
		{
			ListVisualTree((Visual)VisualTreeHelper.GetChild(v, index), indent + 1);
		}
	}

	internal unsafe static uint jomGetMemorySpaceId()
	{
		// The exported symbol is data, so the resolved address is read as a uint instead of being
		// called.
		return *(uint*)__imp_jomutilMemorySpaceId;
	}

	internal unsafe static DllHeap_Initialiser* InitialiseDllHeap(DllHeap_Initialiser* e)
	{
		// Only forces creation of the module heap. e is returned unchanged.
		xheap_WPF();
		return e;
	}

	/// <summary>
	/// Behaves the same as AllocateBytes, and blocks from either are released with delete or
	/// FreeBytes on the same heap.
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
