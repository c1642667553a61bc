using System;
using UnityEngine;

namespace Valsafen
{
    /// <summary> 流模型渲染配置 </summary>
    [Serializable]
    public class StreamingModelRuntimeOptions
    {
        /// <summary> 质量优先级 </summary>
        [Tooltip("Quality Priority can be set up where 0 denotes the highest priority, 1 stands for the lowest priority, and any number greater than 1 signifies a priority higher than 1 but lower than 0.")]
        [Range(0, 100)]
        public int qualityPriority = 1;
    }
}
