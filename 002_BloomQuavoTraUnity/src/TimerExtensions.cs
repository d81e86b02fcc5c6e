using System;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// 计时器
    /// </summary>
    public static class TimerExtensions
    {
        /// <summary>
        /// 启动计时器
        /// </summary> <param name="behaviour">寄生的物体</param>
        /// <param name="duration">计时器时长</param>
        /// <param name="onComplete">时长结束回调</param>
        /// <param name="onUpdate">跑时回调</param>
        /// <param name="isLooped">是否循环</param>
        /// <param name="useRealTime">是否用真实时间</param>
        public static Timer AttachTimer(this MonoBehaviour behaviour,
            float duration, Action onComplete, Action<float> onUpdate = null, bool isLooped = false,
            bool useRealTime = false)
        {
            // Thin wrapper so any MonoBehaviour can start a timer; the behaviour is passed on to
            // Timer.Register as its last argument.
            return Timer.Register(duration, onComplete, onUpdate, isLooped, useRealTime, behaviour);
        }
    }
}
