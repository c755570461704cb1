/*
 * Names the audio mixer groups: none, effects and UI.
 */
using DG.Tweening;
using System.Xml.Schema;

namespace Derelicts
{
    public enum AudioMixerType
    {
        None,
        Effects,
        UI
    }
}
