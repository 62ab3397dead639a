/*
 * Turns captured audio into display state through two classes that never call each other.
 * AudibleStateGate applies hysteresis to RMS levels and reports a single true each time sound
 * starts; it rearms only after an unbroken stretch of quiet. WaveformEnvelopeBuffer reduces each
 * PCM16 callback to one min/max column in a fixed-size ring. All of its state sits behind one
 * lock, so a capture thread can add columns while a reader polls Version and copies a snapshot
 * only when that version moved. The gate has no lock of its own.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Quasavex.Broadcaster.App.Controls;

public sealed class AudibleStateGate
{
    private readonly float _enterThreshold;
    private readonly float _exitThreshold;
    private readonly TimeSpan _rearmSilence;
    /// <summary>
    /// Start of the current quiet run. It is cleared when the gate triggers, and when a loud sample
    /// arrives while the gate is disarmed.
    /// </summary>
    private DateTimeOffset? _quietSince;
    /// <summary>
    /// Set to false by a trigger, and stays false until quiet has lasted rearmSilence.
    /// </summary>
    private bool _armed;

    public AudibleStateGate(float enterThreshold, float exitThreshold, TimeSpan rearmSilence)
    {
        // Enter must be strictly above exit so a dead band separates them. For example, enter 0.1
        // with exit 0.05 is accepted, but 0.05 with 0.05 throws.
        if (enterThreshold <= exitThreshold || enterThreshold > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(enterThreshold));
        }

        _enterThreshold = enterThreshold;
        if (exitThreshold < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(exitThreshold));
        }

        _exitThreshold = exitThreshold;
        if (rearmSilence <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(rearmSilence));
        }

        _rearmSilence = rearmSilence;
        // Starts armed, so the very first sound can trigger without any prior silence.
        _armed = true;
    }

    public bool IsAudible { get; private set; }

    public bool Observe(float rms, DateTimeOffset capturedAt)
    {
        if (rms is < 0f or > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(rms));
        }

        // While audible, only a drop to the exit level or below changes state. The quiet run
        // starts at that sample, so rearm timing counts from when the sound ended.
        if (IsAudible)
        {
            if (rms <= _exitThreshold)
            {
                IsAudible = false;
                _quietSince = capturedAt;
            }

            return false;
        }

        if (rms <= _exitThreshold)
        {
            // ??= keeps the earliest quiet timestamp so the run length builds up across calls.
            // With rearmSilence of 2 s and quiet since t=10 s, a quiet sample at t=12 s rearms the
            // gate.
            _quietSince ??= capturedAt;
            if (!_armed && capturedAt - _quietSince.Value >= _rearmSilence)
            {
                _armed = true;
            }

            return false;
        }

        // A level above exit while disarmed restarts the quiet run, so rearming needs one unbroken
        // quiet stretch.
        if (!_armed)
        {
            _quietSince = null;
            return false;
        }

        // Armed but inside the band. With enter 0.1 and exit 0.05, rms 0.07 returns false and
        // leaves the quiet run untouched.
        if (rms < _enterThreshold)
        {
            return false;
        }

        IsAudible = true;
        _armed = false;
        _quietSince = null;
        return true;
    }

    public void Reset()
    {
        IsAudible = false;
        _armed = true;
        _quietSince = null;
    }
}

/// <summary>
/// _next is the slot the next write goes into. _count grows up to capacity; after that, each write
/// overwrites the oldest column. _nonQuietCount tracks the stored columns that are not silence, and
/// _version increments on every change.
/// </summary>
public sealed class WaveformEnvelopeBuffer
{
    public const int DefaultCapacity = 64;
    /// <summary>
    /// Peak level below which a column counts as silence. In 16-bit units this is 0.002 × 32768 ≈
    /// 65.5.
    /// </summary>
    private const float QuietAmplitude = 0.002f;
    private readonly object _gate = new();
    private readonly WaveformColumn[] _columns;
    private int _count;
    private int _next;
    private int _nonQuietCount;
    private long _version;

    public WaveformEnvelopeBuffer(int capacity = DefaultCapacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _columns = new WaveformColumn[capacity];
    }

    public long Version
    {
        get
        {
            // Locked so the 64-bit counter is read consistently with writers.
            lock (_gate)
            {
                return _version;
            }
        }
    }

    /// <summary>
    /// 每次 PCM 回调只生成一个列，而不是逐个发布样本。
    /// 全静音范围不会挤走曾经出现过的真实声音，从而让静态屏幕整体进入静音。
    /// </summary>
    public bool AddPcm16(ReadOnlySpan<byte> pcm)
    {
        // A trailing odd byte is ignored, so 5 bytes give 2 samples. Fewer than 2 bytes add
        // nothing and leave the version as it was.
        int sampleCount = pcm.Length / 2;
        if (sampleCount == 0)
        {
            return false;
        }

        // Starting at the opposite extremes means the first sample replaces both. Dividing by
        // 32768 maps -32768..32767 onto -1..~0.99997.
        float minimum = 1f;
        float maximum = -1f;
        for (int index = 0; index < sampleCount; index++)
        {
            float sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(index * 2, 2)) / 32768f;
            minimum = Math.Min(minimum, sample);
            maximum = Math.Max(maximum, sample);
        }

        // Every quiet column is collapsed to (0,0), so all silence is stored identically.
        WaveformColumn column = IsQuiet(new WaveformColumn(minimum, maximum))
            ? default
            : new WaveformColumn(minimum, maximum);

        lock (_gate)
        {
            // While no sound is stored, silence is dropped and the version does not move. Once
            // sound exists, quiet columns are appended. With capacity 64, 64 quiet columns push
            // the sound out, and silence after that is dropped again.
            if (IsQuiet(column) && _nonQuietCount == 0)
            {
                return false;
            }

            // When the buffer is full, the slot at _next holds the oldest column, which is about
            // to be overwritten. Before the buffer fills, that slot is an empty default, so the
            // count is not decremented.
            if (_count == _columns.Length && !IsQuiet(_columns[_next]))
            {
                _nonQuietCount--;
            }

            _columns[_next] = column;
            if (!IsQuiet(column))
            {
                _nonQuietCount++;
            }

            _next = (_next + 1) % _columns.Length;
            _count = Math.Min(_count + 1, _columns.Length);
            _version++;
            return true;
        }
    }

    /// <summary>
    /// 只有版本变化时复制快照。1 Hz 且静态的 UI 收到 false，因此不会反复重绘相同波形。
    /// </summary>
    public bool TryCopySnapshot(
        long renderedVersion, WaveformColumn[] destination, out long currentVersion, out int count)
    {
        ArgumentNullException.ThrowIfNull(destination);

        lock (_gate)
        {
            currentVersion = _version;
            count = _count;
            // An unchanged version returns before the size check. The out values still report the
            // current version and count.
            if (currentVersion == renderedVersion)
            {
                return false;
            }

            if (destination.Length < count)
            {
                throw new ArgumentException("The waveform destination is too small.", nameof(destination));
            }

            // Adding the length keeps the modulo non-negative. With capacity 4, _count 4 and _next
            // 1, oldest is 1, so slots 1,2,3,0 are copied. With _count 2 and _next 2, oldest is 0.
            int oldest = (_next - _count + _columns.Length) % _columns.Length;
            for (int index = 0; index < count; index++)
            {
                destination[index] = _columns[(oldest + index) % _columns.Length];
            }

            return true;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            Array.Clear(_columns);
            _count = 0;
            _next = 0;
            _nonQuietCount = 0;
            // Bumped so the next snapshot call returns true with count 0.
            _version++;
        }
    }

    private static bool IsQuiet(WaveformColumn column)
    {
        // Uses peak absolute level. For example, min -0.001 and max 0.0015 count as quiet.
        return Math.Max(Math.Abs(column.Minimum), Math.Abs(column.Maximum)) < QuietAmplitude;
    }
}
