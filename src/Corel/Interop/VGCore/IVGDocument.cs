/*
 * Declares the document members this program calls on the host application through COM: the name,
 * pages, measurement unit, page insertion, command grouping, bitmap export and PDF publishing.
 * Strings are marshaled as BSTRs and object results as interface pointers, which the runtime wraps
 * in the managed interop types such as Page and ExportFilter.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Corel.Interop.VGCore;

/// <summary>
/// An interop interface for a document. The Guid and each DispId must match the
/// application's type library for calls to reach the right member.
/// </summary>
[ComImport]
[DefaultMember("Name")]
[Guid("B0580024-9AA4-44FD-9547-4F91EB757AC4")]
public interface IVGDocument
{
	/// <summary>
	/// DispId 0 is the automation default-value id, which pairs with the DefaultMember attribute
	/// naming this property.
	/// </summary>
	[DispId(0)]
	string Name
	{
		// InternalCall marks that there is no managed body; the runtime routes the call to the COM
		// object.
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(0)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		set;
	}

	[DispId(1610743813)]
	Pages Pages
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743813)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	/// <summary>
	/// The enum value crosses as its underlying integer, with no marshaling attribute.
	/// </summary>
	[DispId(1610743827)]
	cdrUnit Unit
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743827)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743827)]
		[param: In]
		set;
	}

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743834)]
	[return: MarshalAs(UnmanagedType.Interface)]
	Page InsertPages([In] int NumberOfPages, [In] bool BeforePage, [In] int Page);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743843)]
	void BeginCommandGroup([In][Optional][MarshalAs(UnmanagedType.BStr)] string CommandName);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743844)]
	void EndCommandGroup();

	/// <summary>
	/// Every argument after Filter is optional, and omitted ones take the listed defaults: for
	/// example the current page, RGB color, a 72 by 72 resolution and no compression.
	/// PaletteOptions and ExportArea have no listed default.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743873)]
	[return: MarshalAs(UnmanagedType.Interface)]
	ExportFilter ExportBitmap([In][MarshalAs(UnmanagedType.BStr)] string FileName, [In] cdrFilter Filter, [In][Optional][DefaultParameterValue(cdrExportRange.cdrCurrentPage)] cdrExportRange Range, [In][Optional][DefaultParameterValue(cdrImageType.cdrRGBColorImage)] cdrImageType ImageType, [In][Optional][DefaultParameterValue(0)] int Width, [In][Optional][DefaultParameterValue(0)] int Height, [In][Optional][DefaultParameterValue(72)] int ResolutionX, [In][Optional][DefaultParameterValue(72)] int ResolutionY, [In][Optional][DefaultParameterValue(cdrAntiAliasingType.cdrNormalAntiAliasing)] cdrAntiAliasingType AntiAliasingType, [In][Optional][DefaultParameterValue(false)] bool Dithered, [In][Optional][DefaultParameterValue(false)] bool Transparent, [In][Optional][DefaultParameterValue(true)] bool UseColorProfile, [In][Optional][DefaultParameterValue(false)] bool MaintainLayers, [In][Optional][DefaultParameterValue(cdrCompressionType.cdrCompressionNone)] cdrCompressionType Compression, [In][Optional][MarshalAs(UnmanagedType.Interface)] StructPaletteOptions PaletteOptions, [In][Optional][MarshalAs(UnmanagedType.Interface)] Rect ExportArea);

	[DispId(1610743887)]
	PDFVBASettings PDFSettings
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743887)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743888)]
	void PublishToPDF([In][MarshalAs(UnmanagedType.BStr)] string FileName);
}
