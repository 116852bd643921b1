/*
 * Lists the rolloff curve choices; the obsolete Logarithmic shares LogarithmicInfinite's value, so
 * both name one curve.
 */
using Elements.Core;
using Elements.Data;


namespace Awwdio;

[DataModelType]
[OldTypeName("FenrefenEngine.AudioRolloffMode", "FenrefenEngine")]
public enum AudioRolloffCurve
{
    LogarithmicInfinite,
    LogarithmicClamped,
    LogarithmicFadeOff,
    Linear,
    
    [Obsolete]
    Logarithmic = LogarithmicInfinite,
}
