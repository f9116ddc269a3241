/*
 * The states an import page can be in; `Ready` is first, so it is the default.
 */
namespace ZentaNex.Blazor.Components.Import;

public enum ImportPhase { Ready, PasswordRequired, Blocked, Reading, NoTable, FrameUnreadable, DecisionNeeded, NoTarget }
