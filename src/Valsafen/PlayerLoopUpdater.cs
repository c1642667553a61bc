/*
 * Installs two systems into Unity's player loop at startup: one advances the shared frame time
 * checker each frame, and the other runs queued main-thread actions and then queued destroys. The
 * static properties expose both objects, and the null checks leave the existing systems in place
 * if initialization runs again. The same draining also runs when the application asks to quit.
 */
using System;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Valsafen
{
    public static class PlayerLoopUpdater
    {
        public static IFrameTimeChecker FrameTimeChecker { get; private set; }

        public static MainThreadFunctionCallbacks MainThreadFunctionCallbacks { get; private set; }

        /// <summary>
        /// Runs once after assemblies load, so both objects exist before other code can queue work
        /// on them.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void InitializePlayerLoopSystem()
        {
            if (FrameTimeChecker == null)
            {
                FrameTimeChecker = new FrameTimeChecker(new UnityFrameProvider());

                var loopSystem = new PlayerLoopSystem
                {
                    type = FrameTimeChecker.GetType(),
                    updateDelegate = () => FrameTimeChecker?.Update()
                };

                AddPlayerLoopSystem(loopSystem);
            }

            if (MainThreadFunctionCallbacks == null)
            {
                MainThreadFunctionCallbacks = new MainThreadFunctionCallbacks();

                var loopSystem = new PlayerLoopSystem
                {
                    type = MainThreadFunctionCallbacks.GetType(),
                    updateDelegate = () =>
                    {
                        // Actions run before destroys, so an action can still use an object that
                        // was queued for destruction earlier in the same frame.
                        MainThreadFunctionCallbacks?.RunQueuedActions();
                        MainThreadFunctionCallbacks?.HandleQueuedMainThreadObjectDestroyCalls();
                    }
                };

                AddPlayerLoopSystem(loopSystem);
                // during playmode, the player loop system update mechanism isn't enough, since the "Quitting" button
                // doesn't run the player loop update. So we add this extra function here
                var runQueuedCallsOnQuit = new Func<bool>(() =>
                {
                    MainThreadFunctionCallbacks?.RunQueuedActions();
                    MainThreadFunctionCallbacks?.HandleQueuedMainThreadObjectDestroyCalls();
                    // Returning true lets the quit go ahead.
                    return true;
                });
                UnityEngine.Application.wantsToQuit += runQueuedCallsOnQuit;
            }
        }

        /// <summary>
        /// Appends the system to the end of the Update phase's subsystems by copying them into a
        /// new array; if no Update phase is found, the loop is set back unchanged.
        /// </summary>
        private static void AddPlayerLoopSystem(PlayerLoopSystem playerLoopSystem)
        {
            var currentPlayerLoop = PlayerLoop.GetCurrentPlayerLoop();

            for (int i = 0; i < currentPlayerLoop.subSystemList.Length; ++i)
            {
                if (currentPlayerLoop.subSystemList[i].type == typeof(Update))
                {
                    var newSubSystems = new System.Collections.Generic.List<PlayerLoopSystem>(
                        currentPlayerLoop.subSystemList[i].subSystemList);
                    newSubSystems.Add(playerLoopSystem);
                    currentPlayerLoop.subSystemList[i].subSystemList = newSubSystems.ToArray();
                    break;
                }
            }

            PlayerLoop.SetPlayerLoop(currentPlayerLoop);
        }
    }
}
