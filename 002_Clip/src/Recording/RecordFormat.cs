namespace Clip.Recording;

/// What a recording is saved as.
public enum RecordFormat { Mp4, Gif }

/// A click made while recording: T seconds into the video, X/Y in the video's pixels — where AutoZoom zooms.
public sealed record RecordedClick(double T, int X, int Y);
