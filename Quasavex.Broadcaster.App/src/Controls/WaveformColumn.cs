namespace Quasavex.Broadcaster.App.Controls;

/// <summary>
/// One column of the waveform: the lowest and highest sample of a PCM callback, each in -1..1.
/// The default column is silence.
/// </summary>
public readonly record struct WaveformColumn(float Minimum, float Maximum);
