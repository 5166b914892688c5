/*
 * Captures microphone audio with NAudio and turns it into text offline with a Vosk model,
 * delivering one combined transcript per listening session. A static, lock-guarded preload
 * downloads and unpacks the model zip into local app data on first use, then loads it once for the
 * process. Start creates a fresh 16 kHz mono recognizer and capture device, and each captured
 * buffer feeds the recognizer under a shared lock, appending finished utterances to a buffer. Stop
 * halts capture, flushes the recognizer's last result, and raises TextRecognized with the joined,
 * trimmed text; an operation semaphore serializes Start and Stop.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;
using Vosk;

namespace AprsSimple.Services;

public class SpeechToTextService : IDisposable
{
    /// <summary>
    /// ModelDir depends on this name matching the top-level folder inside the downloaded archive,
    /// and DownloadModelAsync reports success only if that folder exists after extraction.
    /// </summary>
    private const string ModelName = "vosk-model-small-en-us-0.15";
    private const string ModelUrl  = "https://alphacephei.com/vosk/models/" + ModelName + ".zip";

    private static readonly string BaseDir  = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AprsSimple");
    private static readonly string ModelDir = Path.Combine(BaseDir, ModelName);

    // Shared across instances — the model is 40 MB; load it once per process
    private static Model? _sharedModel;
    /// <summary>
    /// Serializes download and load across instances so concurrent callers don't fetch or build the
    /// model twice.
    /// </summary>
    private static readonly SemaphoreSlim _modelLock = new(1, 1);

    // Recognizer + WaveIn are recreated per Start() call
    private VoskRecognizer? _recognizer;
    private WaveInEvent? _waveIn;
    private ManualResetEventSlim? _stoppedEvent;
    /// <summary>
    /// Guards the recognizer, _accumulated and _acceptingAudio, which the capture callback and
    /// Start, Stop and Dispose all touch from different threads.
    /// </summary>
    private readonly object _recLock = new();
    private readonly StringBuilder _accumulated = new();
    /// <summary>
    /// Start and Stop are async void and can overlap, so a Stop issued while Start is still
    /// awaiting the model waits here until Start finishes.
    /// </summary>
    private readonly SemaphoreSlim _opLock = new(1, 1);
    /// <summary>
    /// Cleared before the device stops, so late callback buffers are dropped instead of reaching a
    /// recognizer that is being flushed or disposed.
    /// </summary>
    private bool _acceptingAudio;
    private bool _isListening;

    public bool IsListening => _isListening;

    public event Action<string>? TextRecognized;
    public event Action<bool>? ListeningStateChanged;
    public event Action<string>? ErrorOccurred;

    // Download (if needed) and load the shared model.
    // Safe to call more than once — guarded by a semaphore.
    public static async Task<bool> PreloadModelAsync(Action<string>? statusCallback = null)
    {
        if (_sharedModel != null) return true;
        await _modelLock.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have finished loading while
            // this one waited.
            if (_sharedModel != null) return true;

            // Only the folder's existence is checked, so any folder already present is taken as
            // the model.
            if (!Directory.Exists(ModelDir))
            {
                statusCallback?.Invoke("Downloading offline voice model (~40 MB, one-time)...");
                if (!await DownloadModelAsync(statusCallback))
                    return false;
            }

            statusCallback?.Invoke("Loading offline voice model...");
            Vosk.Vosk.SetLogLevel(-1);
            // Building the model reads it from disk, so it runs on the thread pool to keep the
            // caller's thread free.
            _sharedModel = await Task.Run(() => new Model(ModelDir));
            statusCallback?.Invoke("Offline voice model ready.");
            return true;
        }
        catch (Exception ex)
        {
            statusCallback?.Invoke($"Voice model load failed: {ex.Message}");
            return false;
        }
        finally { _modelLock.Release(); }
    }

    public async void Start()
    {
        await _opLock.WaitAsync();
        try
        {
            if (_isListening) return;

            // On first use the model may not be loaded yet — wait for it now if still loading
            if (_sharedModel == null)
            {
                // Preload status and failure messages are routed to ErrorOccurred, so listeners
                // see progress text on that event as well.
                var ready = await PreloadModelAsync(msg => ErrorOccurred?.Invoke(msg));
                if (!ready || _sharedModel == null) return;
            }

            lock (_recLock)
            {
                _accumulated.Clear();
                _recognizer?.Dispose();
                // The rate must match the 16000 Hz WaveFormat below, because raw capture buffers
                // are passed to the recognizer unconverted.
                _recognizer = new VoskRecognizer(_sharedModel, 16000f);
                _acceptingAudio = true;
            }

            _stoppedEvent?.Dispose();
            _stoppedEvent = new ManualResetEventSlim(false);

            _waveIn?.Dispose();
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 100
            };

            _waveIn.DataAvailable += (_, e) =>
            {
                lock (_recLock)
                {
                    if (!_acceptingAudio || _recognizer == null) return;
                    // True means an utterance has ended; only then is Result read, and partial
                    // hypotheses are ignored. For example, utterances "hello" then "world"
                    // accumulate as "hello world".
                    if (_recognizer.AcceptWaveform(e.Buffer, e.BytesRecorded))
                    {
                        var text = ExtractText(_recognizer.Result());
                        if (!string.IsNullOrEmpty(text))
                        {
                            if (_accumulated.Length > 0) _accumulated.Append(' ');
                            _accumulated.Append(text);
                        }
                    }
                }
            };

            // Releases the wait in Stop, which holds off disposing the device until recording has
            // ended.
            _waveIn.RecordingStopped += (_, _) => _stoppedEvent?.Set();

            _waveIn.StartRecording();
            _isListening = true;
            ListeningStateChanged?.Invoke(true);
        }
        catch (Exception ex)
        {
            // State is reset so a later Start can try again after a device or recognizer failure.
            _isListening = false;
            lock (_recLock) { _acceptingAudio = false; _recognizer?.Dispose(); _recognizer = null; }
            ListeningStateChanged?.Invoke(false);
            ErrorOccurred?.Invoke($"Mic/STT error: {ex.Message}");
        }
        finally { _opLock.Release(); }
    }

    public async void Stop()
    {
        await _opLock.WaitAsync();
        try
        {
            if (!_isListening) return;
            _isListening = false;
            ListeningStateChanged?.Invoke(false);

            // Let the mic flush any buffered audio before we finish
            await Task.Delay(250);

            // Set only after the delay so buffers captured during those 250 ms still reach the
            // recognizer.
            lock (_recLock) { _acceptingAudio = false; }

            // The device and event are detached from the fields first, so this method alone tears
            // them down.
            var wave    = _waveIn;
            var stopped = _stoppedEvent;
            _waveIn = null;
            _stoppedEvent = null;

            if (wave != null)
            {
                try { wave.StopRecording(); } catch { }
                // Waits up to one second for RecordingStopped off the calling thread; if it never
                // fires, disposal goes ahead anyway.
                await Task.Run(() => stopped?.Wait(1000));
                try { wave.Dispose(); } catch { }
            }
            stopped?.Dispose();

            string? finalText;
            lock (_recLock)
            {
                // FinalResult gives the text of any utterance still unfinished, which is appended
                // like the others.
                var flushed = _recognizer != null ? ExtractText(_recognizer.FinalResult()) : string.Empty;
                if (!string.IsNullOrEmpty(flushed))
                {
                    if (_accumulated.Length > 0) _accumulated.Append(' ');
                    _accumulated.Append(flushed);
                }
                // Trimmed, so a session with no recognized speech gives empty text and raises no
                // TextRecognized event.
                finalText = _accumulated.ToString().Trim();
                _accumulated.Clear();
                _recognizer?.Dispose();
                _recognizer = null;
            }

            if (!string.IsNullOrEmpty(finalText))
                TextRecognized?.Invoke(finalText);
        }
        catch (Exception ex) { ErrorOccurred?.Invoke($"STT stop error: {ex.Message}"); }
        finally { _opLock.Release(); }
    }

    private static async Task<bool> DownloadModelAsync(Action<string>? statusCallback)
    {
        var zipPath = Path.Combine(BaseDir, ModelName + ".zip");
        try
        {
            Directory.CreateDirectory(BaseDir);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            // Reading headers first lets the body stream straight to the file instead of being
            // buffered in memory.
            using var resp = await http.GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            await using (var fs = File.Create(zipPath))
                await resp.Content.CopyToAsync(fs);
            // Extracting into BaseDir with overwrite replaces files left by an earlier partial
            // attempt.
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, BaseDir, overwriteFiles: true));
            return Directory.Exists(ModelDir);
        }
        catch (Exception ex)
        {
            statusCallback?.Invoke($"Model download failed: {ex.Message}");
            return false;
        }
        finally
        {
            // The zip is removed whether extraction succeeded or not; a failed delete is ignored.
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
        }
    }

    /// <summary>
    /// Reads the "text" property of a recognizer JSON result, so {"text":" hi "} gives "hi";
    /// malformed JSON or a missing property gives an empty string.
    /// </summary>
    private static string ExtractText(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("text", out var t))
                return t.GetString()?.Trim() ?? string.Empty;
        }
        catch { }
        return string.Empty;
    }

    public void Dispose()
    {
        // Stops capture and waits up to 500 ms for it to end before releasing the device, event,
        // recognizer and operation lock.
        lock (_recLock) { _acceptingAudio = false; }
        try { _waveIn?.StopRecording(); } catch { }
        try { _stoppedEvent?.Wait(500); } catch { }
        _waveIn?.Dispose();
        _stoppedEvent?.Dispose();
        lock (_recLock) { _recognizer?.Dispose(); _recognizer = null; }
        _opLock.Dispose();
        // _sharedModel is intentionally NOT disposed — keep it warm for reuse
    }
}
