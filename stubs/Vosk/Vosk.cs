// Stand-in for the Vosk speech-recognition package, which the package registry here does not serve.
// It holds only what SpeechToTextService calls. A speech recogniser is not rebuilt: this plain
// stand-in loads no model data and recognises no words; its results have Vosk's JSON shape.
using System;
using System.IO;

namespace Vosk;

public static class Vosk
{
    /// <summary>
    /// The stand-in writes no log, so the level changes nothing.
    /// </summary>
    public static void SetLogLevel(int level)
    {
    }
}

public class Model
{
    public Model(string path)
    {
        // A missing model folder fails here, as it does with the real package.
        if (!Directory.Exists(path))
            throw new IOException($"Failed to create a model: folder not found: {path}");
    }
}

public class VoskRecognizer : IDisposable
{
    private const string EmptyResult = "{\"text\": \"\"}";

    public VoskRecognizer(Model model, float sampleRate)
    {
        ArgumentNullException.ThrowIfNull(model);
    }

    /// <summary>
    /// Takes the audio and never reports the end of an utterance, since no words are recognised.
    /// </summary>
    public bool AcceptWaveform(byte[] data, int length) => false;

    public string Result() => EmptyResult;

    public string FinalResult() => EmptyResult;

    public void Dispose()
    {
    }
}
