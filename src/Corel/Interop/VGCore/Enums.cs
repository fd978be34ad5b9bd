/*
 * Declares the CorelDRAW constants the program uses, and each enum holds only the members
 * referenced. They cover units, export filters, image and compression types, shape kinds, fill and
 * outline kinds, effect kinds, alignment, text kinds and PDF options.
 */
namespace Corel.Interop.VGCore;

public enum cdrUnit
{
	cdrInch
}

public enum cdrFilter
{
	cdrJPEG,
	cdrPNG,
	cdrTIFF
}

public enum cdrExportRange
{
	cdrCurrentPage
}

public enum cdrImageType
{
	cdrCMYKColorImage,
	cdrRGBColorImage
}

public enum cdrAntiAliasingType
{
	cdrNormalAntiAliasing
}

public enum cdrCompressionType
{
	cdrCompressionLZW,
	cdrCompressionNone
}

public enum cdrShapeType
{
	cdrBevelGroupShape,
	cdrBlendGroupShape,
	cdrContourGroupShape,
	cdrCurveShape,
	cdrCustomEffectGroupShape,
	cdrDropShadowGroupShape,
	cdrEllipseShape,
	cdrExtrudeGroupShape,
	cdrGroupShape,
	cdrPolygonShape,
	cdrRectangleShape,
	cdrTextShape
}

public enum cdrFillType
{
	cdrNoFill,
	cdrUniformFill
}

public enum cdrOutlineType
{
	cdrNoOutline,
	cdrOutline
}

/// <summary>
/// Only the false value is declared, for the centering argument of ShapeRange.AddToPowerClip.
/// </summary>
public enum cdrTriState
{
	cdrFalse
}

public enum cdrEffectType
{
	cdrBlend,
	cdrContour,
	cdrDropShadow,
	cdrExtrude,
	cdrInnerShadow
}

public enum cdrAlignment
{
	cdrCenterAlignment
}

public enum cdrTextType
{
	cdrArtisticText,
	cdrParagraphText
}

public enum pdfExportRange
{
	pdfPageRange
}

public enum pdfColorMode
{
	pdfCMYK,
	pdfRGB
}
