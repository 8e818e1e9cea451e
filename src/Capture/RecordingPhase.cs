/*
 * Lists the states a recording session can be in.
 */
namespace Recap.Capture;

public enum RecordingPhase
{
    Idle,
    Preparing,
    Countdown,
    Recording,
    Paused,
    Processing
}
