/*
 * Two immutable records describe a browser audio input and the result of choosing one, with a
 * diagnostic code.
 */
namespace Quasavex.Broadcaster.Core.Devices;
public sealed record BrowserAudioInput(string DeviceId,string Label);
public sealed record BrowserMicrophoneSelection(
BrowserMicrophoneSelectionOutcome Outcome,
BrowserAudioInput? Device,
string DiagnosticCode);
