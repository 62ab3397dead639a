using Quasavex.Broadcaster.App.Controls;

namespace Quasavex.Broadcaster.Tests.App;

public sealed class WaveformTests
{
    private static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;

    [Fact]
    public void Audible_gate_fires_once_per_rise_and_rearms_only_after_unbroken_silence()
    {
        // Rise threshold 0.05, silence threshold 0.02, and 1 s of unbroken silence to rearm. A
        // level between the two neither fires nor counts as silence.
        var gate = new AudibleStateGate(0.05f, 0.02f, TimeSpan.FromSeconds(1));
        Assert.False(gate.Observe(0.03f, T0));
        // Only the crossing fires. A louder level while already audible returns false.
        Assert.True(gate.Observe(0.06f, T0));
        Assert.False(gate.Observe(0.9f, T0.AddSeconds(0.1)));
        Assert.False(gate.Observe(0.01f, T0.AddSeconds(0.2)));
        Assert.False(gate.IsAudible);
        // 0.03 is above 0.02, so the silence that began at 0.2 s ends after only 0.3 s.
        Assert.False(gate.Observe(0.03f, T0.AddSeconds(0.5)));
        Assert.False(gate.Observe(0.01f, T0.AddSeconds(1.3)));
        // Silence restarted at 1.3 s, just 0.1 s earlier, so this rise does not fire.
        Assert.False(gate.Observe(0.06f, T0.AddSeconds(1.4)));
        Assert.False(gate.Observe(0.01f, T0.AddSeconds(1.5)));
        // Silence from 1.5 s to 2.5 s meets the 1 s hold, so the next rise fires again.
        Assert.False(gate.Observe(0.01f, T0.AddSeconds(2.5)));
        Assert.True(gate.Observe(0.06f, T0.AddSeconds(2.6)));
        Assert.Throws<ArgumentOutOfRangeException>(() => gate.Observe(1.5f, T0));
        // A rise threshold below the silence threshold is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => new AudibleStateGate(0.02f, 0.05f, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void Envelope_buffer_keeps_the_newest_columns_and_drops_silence_once_all_is_silent()
    {
        var buffer = new WaveformEnvelopeBuffer(capacity: 2);
        // This chunk is quiet enough to count as silence, and the buffer holds only silence, so
        // nothing is reported.
        Assert.False(buffer.AddPcm16(Pcm(0, 10)));
        Assert.True(buffer.AddPcm16(Pcm(-16384, 8192)));
        Assert.True(buffer.AddPcm16(Pcm(0)));
        Assert.True(buffer.AddPcm16(Pcm(16384)));

        // The destination is exactly the capacity. A shorter one throws, as the last assertion
        // shows.
        var columns = new WaveformColumn[2];
        Assert.True(buffer.TryCopySnapshot(0, columns, out long version, out int count));
        // With capacity 2 the column from the second chunk is evicted. The all-zero chunk gives a
        // default column, and 16384 / 32768 = 0.5 fills both fields of the newest one.
        Assert.Equal([default, new WaveformColumn(0.5f, 0.5f)], columns);
        Assert.Equal(2, count);
        // An unchanged version means there is nothing new to copy.
        Assert.False(buffer.TryCopySnapshot(version, columns, out _, out _));

        // Adding silence still reports a change until every stored column is silent. The second
        // zero chunk reaches that point, so the third reports nothing.
        Assert.True(buffer.AddPcm16(Pcm(0)));
        Assert.True(buffer.AddPcm16(Pcm(0)));
        Assert.False(buffer.AddPcm16(Pcm(0)));
        Assert.Throws<ArgumentException>(() => buffer.TryCopySnapshot(0, new WaveformColumn[1], out _, out _));
    }

    /// <summary>
    /// BitConverter writes each sample in host byte order.
    /// </summary>
    private static byte[] Pcm(params short[] samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();
}
