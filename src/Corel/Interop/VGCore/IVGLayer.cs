/*
 * Declares the layer members this program uses through COM: the owning application, the layer's
 * shapes, its visibility and printability flags, rectangle creation, pasting, and two read-only
 * values, the layer's index and whether it is a special layer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Corel.Interop.VGCore;

/// <summary>
/// An interop interface for a layer. The Guid and DispIds must match the application's
/// type library.
/// </summary>
[ComImport]
[Guid("B0580040-9AA4-44FD-9547-4F91EB757AC4")]
public interface IVGLayer
{
	[DispId(1610743808)]
	Application Application
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743808)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	[DispId(1610743812)]
	Shapes Shapes
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743812)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	[DispId(1610743814)]
	bool Visible
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743814)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743814)]
		[param: In]
		set;
	}

	[DispId(1610743816)]
	bool Printable
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743816)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743816)]
		[param: In]
		set;
	}

	/// <summary>
	/// Takes the four edges, with int corner values that default to 0. CreateRectangle2 instead
	/// takes a position plus width and height, and double radii that also default to 0.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743830)]
	[return: MarshalAs(UnmanagedType.Interface)]
	Shape CreateRectangle([In] double Left, [In] double Top, [In] double Right, [In] double Bottom, [In] int CornerUL = 0, [In] int CornerUR = 0, [In] int CornerLR = 0, [In] int CornerLL = 0);

	/// <summary>
	/// Takes no arguments and returns a single Shape wrapper.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743841)]
	[return: MarshalAs(UnmanagedType.Interface)]
	Shape Paste();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743847)]
	[return: MarshalAs(UnmanagedType.Interface)]
	Shape CreateRectangle2([In] double x, [In] double y, [In] double Width, [In] double Height, [In] double RadiusUL = 0.0, [In] double RadiusUR = 0.0, [In] double RadiusLR = 0.0, [In] double RadiusLL = 0.0);

	/// <summary>
	/// Index and IsSpecialLayer have getters only, so they cannot be set from managed code.
	/// </summary>
	[DispId(1610743851)]
	int Index
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743851)]
		get;
	}

	[DispId(1610743870)]
	bool IsSpecialLayer
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743870)]
		get;
	}
}
