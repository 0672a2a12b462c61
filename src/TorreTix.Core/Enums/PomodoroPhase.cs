/*
 * Pomodoro timer phases Idle, Work and Break; Idle is the zero default.
 */
namespace TorreTix.Core.Enums;

public enum PomodoroPhase
{
    Idle,
    Work,
    Break
}
