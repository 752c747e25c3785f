namespace JetSS;

/// Everything the recorder needs.
public sealed record VideoRequest(Screen Screen, WindowTarget? Window, Rectangle? Region,
    int Quality, int Fps, bool SystemAudio, bool Microphone, bool Cursor, bool Hardware, string Destination);
