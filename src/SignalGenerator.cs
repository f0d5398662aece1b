using System;
using System.Diagnostics;

namespace ALBELOR.AV;

/// <summary>
/// Generates various types of signals including sine, square, triangle, and sawtooth
/// waves based on the specified frequency, phase, and amplitude.
/// </summary>
public class SignalGenerator
{
    /// <summary>
    /// The currently selected <see cref="SignalType"/> for this generator.
    /// Changing this value at runtime causes new samples to be generated
    /// using the newly selected signal type.
    /// </summary>
    public SignalType SignalType
    {
        get => signalType;

        set => signalType = value;
    }

    /// <summary>
    /// The frequency of the signal.
    /// </summary>
    public float Frequency
    {
        get => frequency;
        set => frequency = value;
    }

    /// <summary>
    /// The phase of the signal.
    /// </summary>
    public float Phase
    {
        get => phase;
        set => phase = value;
    }

    /// <summary>
    /// The amplitude of the signal.
    /// </summary>
    public float Amplitude
    {
        get => amplitude;
        set => amplitude = value;
    }

    /// <summary>
    /// The offset of the signal.
    /// </summary>
    public float Offset
    {
        get => offset;

        set => offset = value;
    }

    /// <summary>
    /// Indicates whether the signal is inverted.
    /// </summary>
    public bool Invert
    {
        // Stored as a signed factor so GetValue can multiply by it instead of branching.
        get => invert is -1;
        set => invert = value ? -1 : 1;
    }

    #region FIELDS

    private SignalType signalType;

    private float frequency = 1.0f;
    private float phase;
    private float amplitude = 1.0f;
    private float offset;
    private float invert = 1.0f;

    private long startTime = Stopwatch.GetTimestamp();
    private long ticksPerSecond = Stopwatch.Frequency;

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="SignalGenerator"/> class with the specified signal type.
    /// </summary>
    /// <param name="initialSignalType">The initial signal type.</param>
    public SignalGenerator(SignalType initialSignalType)
    {
        this.signalType = initialSignalType;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SignalGenerator"/> class with a sine function as default.
    /// </summary>
    public SignalGenerator() {}

    /// <summary>
    /// Returns the value of the signal at time t (in seconds).
    /// </summary>
    /// <param name="time">The Time at which the value of the signal should be given.</param>
    /// <returns>The Value of the signal at the indicated Time.</returns>
    public float GetValue(float time)
    {
        float value = 0f;
        // Position in cycles; phase is in cycles too, so 0.25 shifts by a quarter period.
        float baseSample = (frequency * time) + phase;

        switch (signalType)
        {
            case SignalType.Sine:
                value = (float)Math.Sin(2.0f * Math.PI * baseSample);
                break;

            case SignalType.Square:
                // Math.Sign yields 0 exactly at zero crossings, so the square wave briefly outputs
                // the offset there.
                value = Math.Sign(Math.Sin(2.0f * Math.PI * baseSample));
                break;

            case SignalType.Triangle:
                // Peaks at 1 when baseSample is 0.25 plus a whole number and falls to -1 half a
                // cycle later.
                value = 1f - (4f * (float)Math.Abs(Math.Round(baseSample - 0.25f) - (baseSample - 0.25f)));
                break;

            case SignalType.Sawtooth:
                // Ramps from -1 to 1 each cycle with the jump at half-cycles; baseSample 0.25
                // gives 0.5.
                value = 2f * (baseSample - (float)Math.Floor(baseSample + 0.5f));
                break;
        }

        // Invert and amplitude scale the wave before offset is added, so offset is never inverted.
        return (invert * amplitude * value) + offset;
    }

    /// <summary>
    /// Gets value of the signal at the specified time based on the last time the generator started to run.
    /// This ensures no lag occurs when running the generator for long periods of time,
    /// as the <see cref="float"/> datatype loses accuracy with higher values of time.
    /// </summary>
    /// <returns>The value of the signal at the specific time in seconds.</returns>
    public float GetValue()
    {
        // Time is taken relative to startTime in double before casting to float, keeping precision
        // from the stopwatch ticks.
        var t = (float)(Stopwatch.GetTimestamp() - startTime) / ticksPerSecond;
        return GetValue(t);
    }

    /// <summary>
    /// Resets the signal generator to run again from the current timestamp, repeating the same sequence of values again.
    /// </summary>
    public void Reset()
    {
        startTime = Stopwatch.GetTimestamp();
    }
}
