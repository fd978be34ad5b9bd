/*
 * Declares an applied effect and one view for each kind of effect, and each view leads to the
 * shapes that effect made. Type tells which view applies to a given effect.
 */
namespace Corel.Interop.VGCore;

public interface Effect
{
	cdrEffectType Type { get; }
	EffectContour Contour { get; }
	EffectDropShadow DropShadow { get; }
	EffectInnerShadow InnerShadow { get; }
	EffectExtrude Extrude { get; }
	EffectBlend Blend { get; }
}

public interface EffectContour
{
	Shape ContourGroup { get; }
}

public interface EffectDropShadow
{
	Shape ShadowGroup { get; }
}

public interface EffectInnerShadow
{
	Shape ShadowGroup { get; }
}

public interface EffectExtrude
{
	Shape ExtrudeGroup { get; }
	Shape BevelGroup { get; }
}

public interface EffectBlend
{
	Shape BlendGroup { get; }
	Shape StartShape { get; }
	Shape EndShape { get; }
}
