using System.Collections.Generic;
using UnityEngine;

namespace App.Materials
{
    // The skins of a model's animation glTF: per skin its bind poses, bones and root bone; and every node.
    internal class AnimationData
    {
        /// <summary>
        /// Entry i of each list belongs to skin i.
        /// </summary>
        public List<Matrix4x4[]> bindposes;
        public List<Transform[]> bones;
        public List<Transform> rootBones;
        public Transform[] allBones;
    }
}
