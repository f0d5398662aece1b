namespace ALBELOR.AV.Interop.Codec;

public enum AVChromaLocation
{
    AVCHROMA_LOC_UNSPECIFIED = 0,
    /// <summary>
    /// MPEG-2/4 4:2:0, H.264 default for 4:2:0
    /// </summary>
    AVCHROMA_LOC_LEFT = 1,
    /// <summary>
    /// MPEG-1 4:2:0, JPEG 4:2:0, H.263 4:2:0
    /// </summary>
    AVCHROMA_LOC_CENTER = 2,
    /// <summary>
    /// ITU-R 601, SMPTE 274M 296M S314M(DV 4:1:1), mpeg2 4:2:2
    /// </summary>
    AVCHROMA_LOC_TOPLEFT = 3,
    AVCHROMA_LOC_TOP = 4,
    AVCHROMA_LOC_BOTTOMLEFT = 5,
    AVCHROMA_LOC_BOTTOM = 6,
    /// <summary>
    /// Counts the locations above and is not itself a location. The numeric values must match the
    /// native numbering.
    /// </summary>
    AVCHROMA_LOC_NB = 7,
}
