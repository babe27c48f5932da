namespace NetLens.Capture;

/// <summary>Where a live capture is in its life.</summary>
public enum CaptureState { Idle, Starting, Capturing, Stopping }
