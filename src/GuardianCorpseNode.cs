using System;
using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>One model node of a captured pose, matched to GuardianModel.Nodes by index.</summary>
    [Serializable]
    internal sealed class GuardianCorpseNode
    {
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public bool Visible;
        // Blend-shape weights on the renderer's 0 to 100 scale; null for a node without a skinned mesh.
        public float[] Weights;
    }

    /// <summary>The model's clip numbers; attacks are keyed by them.</summary>
    internal enum GuardianClip { Idle, Walk, Slam, Knockout, Barrage, Rupture, Charge, Beam, Ultimate }
}
