// The bridge page: it answers TencentAudioBridgeHost's commands through the TXLivePusher SDK, which
// WebView2BridgePage injects before this script runs, and reports the SDK's observations as
// evidence. Every message it posts must pass TencentAudioBridgeMessageParser exactly, or the host
// drops it.
'use strict';

(function () {
  const CHANNEL = 'quasavex.tencent-audio-bridge';
  const VERSION = 1;
  const MAXIMUM_DEVICES = 128;
  const MAXIMUM_DEVICE_ID_LENGTH = 512;
  const MAXIMUM_LABEL_LENGTH = 256;
  // The characters that .NET's char.IsControl refuses (Unicode category Cc).
  const CONTROL_CHARACTERS = /[\u0000-\u001f\u007f-\u009f]/;

  let pusher = null;
  // Zero until the first start; evidence is only sent for a session of generation 1 or more.
  let generation = 0;
  // Commands run one at a time in the order they came, so SDK calls of two commands never interleave.
  let queue = Promise.resolve();

  function post(message) {
    message.channel = CHANNEL;
    message.version = VERSION;
    window.chrome.webview.postMessage(JSON.stringify(message));
  }

  function answer(command, state, code) {
    post({ kind: 'status', state: state, code: code, request_id: command.request_id, generation: command.generation });
  }

  function evidence(type, fields) {
    if (generation < 1) {
      return;
    }

    post(Object.assign({ kind: 'evidence', evidence_type: type, request_id: null, generation: generation }, fields));
  }

  // The parser takes only whole, non-negative, exactly representable numbers; a figure the SDK does
  // not give is sent as null rather than guessed.
  function wholeOrNull(value) {
    const whole = Math.floor(value);
    return typeof value === 'number' && Number.isSafeInteger(whole) && whole >= 0 ? whole : null;
  }

  const observer = {
    onCaptureFirstAudioFrame: function () {
      evidence('FIRST_AUDIO_FRAME', {});
    },
    onPushStatusUpdate: function (status) {
      // 0 disconnected, 1 connecting, 2 connected, 3 reconnecting: anything else is no fact.
      if (Number.isInteger(status) && status >= 0 && status <= 3) {
        evidence('PUSH_STATUS', { push_status: status });
      }
    },
    onStatisticsUpdate: function (statistics) {
      const audio = (statistics && statistics.audio) || {};
      evidence('STATISTICS', {
        // The sample's own time when the SDK gives one, else the time it reached the page.
        timestamp_ms: wholeOrNull(statistics && statistics.timestamp) ?? Date.now(),
        audio_bitrate_bps: wholeOrNull(audio.bitrate),
        // The host proves local sending from this figure alone, so it is the SDK's, never made up.
        audio_packets_sent: wholeOrNull(audio.packetsSent)
      });
    }
  };

  // The SDK defines TXLivePusher only when the host injected the verified script.
  function ensurePusher() {
    if (pusher === null && typeof window.TXLivePusher === 'function') {
      pusher = new window.TXLivePusher();
      pusher.setObserver(observer);
    }

    return pusher !== null;
  }

  function isAcceptedMicrophone(device, seen) {
    const id = device && device.deviceId;
    const label = device && device.deviceName;
    return typeof id === 'string' && id.trim() !== '' && id.length <= MAXIMUM_DEVICE_ID_LENGTH
      && id !== 'default' && id !== 'communications' && !CONTROL_CHARACTERS.test(id) && !seen.has(id)
      && typeof label === 'string' && label.trim() !== '' && label.length <= MAXIMUM_LABEL_LENGTH
      && !CONTROL_CHARACTERS.test(label);
  }

  // The parser refuses a whole list for one bad entry, so entries it would refuse (the browser's
  // "default" and "communications" aliases, a blank label before permission is granted) are left out.
  async function listMicrophones() {
    const devices = await pusher.getDeviceManager().getDevicesList('audio');
    const seen = new Set();
    const microphones = [];
    for (const device of devices || []) {
      if (microphones.length < MAXIMUM_DEVICES && isAcceptedMicrophone(device, seen)) {
        seen.add(device.deviceId);
        microphones.push({ device_id: device.deviceId, label: device.deviceName });
      }
    }

    return microphones;
  }

  // Checked before the SDK is called, in the stand-in's order. A start may open a newer generation;
  // every other command must name the current one.
  async function refusalOf(command) {
    if (command.command === 'START' ? command.generation < generation : command.generation !== generation) {
      return 'STALE_GENERATION';
    }

    if ('device_id' in command) {
      let microphones;
      try {
        microphones = await listMicrophones();
      } catch (error) {
        return 'DEVICE_ENUMERATION_FAILED';
      }

      if (!microphones.some(function (microphone) { return microphone.device_id === command.device_id; })) {
        return 'INVALID_DEVICE_ID';
      }
    }

    if ('signed_url' in command && !(typeof command.signed_url === 'string' && command.signed_url.startsWith('webrtc://'))) {
      return 'URL_INVALID';
    }

    if ('url_expires_at_ms' in command && !(command.url_expires_at_ms > Date.now())) {
      return 'URL_EXPIRED';
    }

    return null;
  }

  async function stopPushIfRunning() {
    if (pusher.isPushing()) {
      await pusher.stopPush();
    }
  }

  async function stopPushAndMicrophone() {
    await stopPushIfRunning();
    await pusher.stopMicrophone();
  }

  // Releases what an earlier session left running; a failure here must not block the next start.
  async function stopQuietly() {
    try {
      await stopPushAndMicrophone();
    } catch (error) {
      // Nothing was running, or it has already stopped.
    }
  }

  async function listCommand(command) {
    let microphones;
    try {
      microphones = await listMicrophones();
    } catch (error) {
      answer(command, 'FAILED', 'DEVICE_ENUMERATION_FAILED');
      return;
    }

    post({ kind: 'devices', request_id: command.request_id, generation: command.generation, devices: microphones });
  }

  async function startCommand(command) {
    // What the earlier session left running stops under its own generation; the new one opens
    // before the SDK starts, so the evidence the start causes belongs to it.
    await stopQuietly();
    generation = command.generation;
    try {
      await pusher.startMicrophone(command.device_id);
    } catch (error) {
      answer(command, 'FAILED', error && error.name === 'NotAllowedError' ? 'MEDIA_PERMISSION_DENIED' : 'SDK_CAPTURE_FAILED');
      return;
    }

    try {
      await pusher.startPush(command.signed_url);
    } catch (error) {
      await stopQuietly();
      answer(command, 'FAILED', 'SDK_PUSH_FAILED');
      return;
    }

    answer(command, 'PUSH_START_ACCEPTED', 'OK');
  }

  // Runs one command's SDK calls, then answers with its state, or with failureCode if the SDK refuses.
  async function attempt(command, calls, failureCode, state) {
    try {
      await calls();
    } catch (error) {
      answer(command, 'FAILED', failureCode);
      return;
    }

    answer(command, state, 'OK');
  }

  // The SDK cannot change the URL of a running push, so it reconnects on the new one.
  function refreshCommand(command) {
    return attempt(command, async function () {
      await stopPushIfRunning();
      await pusher.startPush(command.signed_url);
    }, 'SDK_PUSH_FAILED', 'CAPTURING');
  }

  function switchCommand(command) {
    return attempt(command, function () {
      return pusher.getDeviceManager().switchMicrophone(command.device_id);
    }, 'SDK_SWITCH_FAILED', 'CAPTURING');
  }

  function stopCommand(command) {
    return attempt(command, stopPushAndMicrophone, 'STOP_FAILED', 'STOPPED');
  }

  const commands = new Map([
    ['LIST_MICROPHONES', listCommand],
    ['START', startCommand],
    ['REFRESH_SIGNED_URL', refreshCommand],
    ['SWITCH_MICROPHONE', switchCommand],
    ['STOP', stopCommand]
  ]);

  async function handle(text) {
    let command;
    try {
      command = JSON.parse(text);
    } catch (error) {
      return;
    }

    // Only the host's own commands carry a request to answer; anything else is ignored.
    if (!command || command.channel !== CHANNEL || command.version !== VERSION || command.kind !== 'command') {
      return;
    }

    const run = commands.get(command.command);
    if (run === undefined) {
      answer(command, 'REJECTED', 'INVALID_MESSAGE');
      return;
    }

    if (!ensurePusher()) {
      answer(command, 'FAILED', 'SDK_UNAVAILABLE');
      return;
    }

    const refusal = command.command === 'LIST_MICROPHONES' ? null : await refusalOf(command);
    if (refusal !== null) {
      answer(command, 'REJECTED', refusal);
      return;
    }

    await run(command);
  }

  window.chrome.webview.addEventListener('message', function (event) {
    // A failed command must not stop the queue for the ones after it.
    queue = queue.then(function () { return handle(event.data); }).catch(function () {});
  });
})();
