using UnityEngine;

namespace Valsafen
{
    /// <summary> 测试配置 </summary>
    public class DebugSettings
    {
        /// <summary> 启动打印信息 </summary>
        public bool enableDebugLogging = false;
    }
}
