/*
 * Defines five speech-control command kinds: Apply, Save, Delete, Start and Stop.
 */
using PelteTor.DataDef;
using Pelbenor.Components.Core.Extensions;
using PelteTor.Chroma;
using PelteTor.Logger;

namespace Pelbenor.Components.Core.Extensions;

/// <summary>
/// 语音控制指令类型
/// </summary>
public enum SpeechCtrlAction
{
    Apply,
    Save,
    Delete,
    Start,
    Stop,
}
