/*
 * Pairs a frame's ID and position, counted in TimeBase units, with a thumbnail image.
 */
using FFmpeg.AutoGen;

namespace ALBELOR.AV;

public class RawFrame
{
    public string ID;
    public long Position;
    public AVImage AVThumbnail;
    public AVRational TimeBase;

    public override string ToString() => $"rawframe @{Position}:{TimeBase}";

    /// <summary>
    /// Passes Position through TimeBase, so a default TimeBase feeds straight into the result.
    /// </summary>
    public double PositionInSeconds => TimeBase.ScaleToDouble(Position);
}
