/*
 * Pairs a named theme with a post-processing profile, marked serializable for Unity.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Derelicts
{
    [Serializable]
    public class ShipColorTheme
    {
        public string themeName;
        public PostProcessProfile profile;
    }
}
