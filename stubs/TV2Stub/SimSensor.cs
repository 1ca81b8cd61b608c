// Stand-in for the TV2 hardware device: the simulated sensors and channels, their readings as a
// function of time and their alarm state.

namespace TV2Stub;

/// <summary>A sensor on one port of the simulated device.</summary>
internal sealed class SimSensor(int port, string serial, string name, string model, params SimChannel[] channels)
{
    public int Port { get; } = port;
    public string Serial { get; } = serial;
    public string Name { get; set; } = name;
    public string Model { get; } = model;
    public SimChannel[] Channels { get; } = channels;

    /// <summary>Bytes of one stored row: every channel is 16 bits.</summary>
    public int RowBytes => 2 * Channels.Length;
}

/// <summary>
/// One 16-bit channel. Its value is base + amplitude·sin(2π·t/period) plus the offset in force at
/// t, kept inside the advertised range; the same function gives live readings and stored samples.
/// </summary>
internal sealed class SimChannel
{
    public required char Type { get; init; }          // cmd 11 type letter: T, H or P
    public required string Units { get; init; }       // cmd 11 units word
    public required string Suffix { get; init; }      // one-character suffix of a reading
    public required bool Signed { get; init; }
    public required int MinCode { get; init; }
    public required int MaxCode { get; init; }
    public required double RangeMin { get; init; }
    public required double RangeMax { get; init; }
    public required double Base { get; init; }
    public required double Amplitude { get; init; }
    public required int PeriodSeconds { get; init; }
    public required double Low { get; init; }
    public required double High { get; init; }
    public int LowDuration { get; init; } = 60;
    public int HighDuration { get; init; } = 60;

    /// <summary>Offset changes, oldest first: each holds from its time until the next.</summary>
    private readonly List<(DateTime From, double Offset)> _offsets = new();

    public void SetOffset(DateTime from, double offset)
    {
        int i = _offsets.FindLastIndex(o => o.From <= from);
        _offsets.Insert(i + 1, (from, offset));
    }

    public double ValueAt(DateTime t)
    {
        long period = PeriodSeconds * TimeSpan.TicksPerSecond;
        double v = Base + Amplitude * Math.Sin(2 * Math.PI * (t.Ticks % period) / period);
        int i = _offsets.FindLastIndex(o => o.From <= t);
        if (i >= 0) v += _offsets[i].Offset;
        return Math.Clamp(v, RangeMin, RangeMax);
    }

    /// <summary>The stored code of a value, scaled as cmd 11 advertises.</summary>
    public int Encode(double v) =>
        (int)Math.Round((v - RangeMin) / (RangeMax - RangeMin) * (MaxCode - MinCode) + MinCode);

    /// <summary>
    /// The device's alarm code at a sample time: 'H' or 'L' once the value has been beyond that
    /// limit at every sample for at least the level duration, else 'N'.
    /// </summary>
    public char AlarmCode(DateTime sampleTime, int samplePeriod)
    {
        if (BeyondFor(sampleTime, samplePeriod, HighDuration, v => v > High)) return 'H';
        if (BeyondFor(sampleTime, samplePeriod, LowDuration, v => v < Low)) return 'L';
        return 'N';
    }

    private bool BeyondFor(DateTime t, int samplePeriod, int duration, Func<double, bool> beyond)
    {
        for (int s = 0; s < duration + samplePeriod; s += samplePeriod)
            if (!beyond(ValueAt(t.AddSeconds(-s))))
                return false;
        return true;
    }
}
