namespace ALBELOR.AV.Interop.AVUtil;

/// <summary>
/// The first five values are exclusive modes. AV_ROUND_PASS_MINMAX is a flag OR'd onto one of them,
/// for example AV_ROUND_NEAR_INF | AV_ROUND_PASS_MINMAX = 8197.
/// </summary>
public enum AVRounding
{
    /// <summary>
    /// Round toward zero.
    /// </summary>
    AV_ROUND_ZERO = 0,
    /// <summary>
    /// Round away from zero.
    /// </summary>
    AV_ROUND_INF = 1,
    /// <summary>
    /// Round toward -infinity.
    /// </summary>
    AV_ROUND_DOWN = 2,
    /// <summary>
    /// Round toward +infinity.
    /// </summary>
    AV_ROUND_UP = 3,
    /// <summary>
    /// Round to nearest and halfway cases away from zero.
    /// </summary>
    AV_ROUND_NEAR_INF = 5,
    /// <summary>
    /// Flag telling rescaling functions to pass INT64_MIN/MAX through unchanged, avoiding special cases for #AV_NOPTS_VALUE.
    /// </summary>
    [AlignmentChecks.Exclude]
    AV_ROUND_PASS_MINMAX = 8192
}
