/*
 * Lists block sizes as width by height, numbered implicitly from 0 to 11.
 */
namespace ALBELOR.AV.Interop;

public enum PixelFunctionTypes
{
    PIXEL_16x16,
    PIXEL_16x8,
    PIXEL_8x16,
    PIXEL_8x8,
    PIXEL_8x4,
    PIXEL_4x8,
    PIXEL_4x4,
    PIXEL_4x16,
    PIXEL_4x2,
    PIXEL_2x8,
    PIXEL_2x4,
    PIXEL_2x2,
}
