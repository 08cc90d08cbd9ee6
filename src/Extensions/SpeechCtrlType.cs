namespace Pelbenor.Components.Core.Extensions;

/// <summary>
/// What a voice command controls: an instrument value (EqCtrl, the default), the method, the
/// sequence or the run.
/// </summary>
public enum SpeechCtrlType
{
    EqCtrl,
    Method,
    Sequence,
    SysCtrl,
}
