/*
 * Drives turn-based time in a coroutine. Run sets a goal a given number of ticks ahead. Each tick
 * advances the shared game state time by one, then hands the tick to every registered map object
 * in turn, waiting frame by frame until that object reports back through EndTick. Cancel stops the
 * run after the current object finishes. The run ends by clearing IsRunning and passing success
 * (not cancelled) to the Run callback and then to OnStopped.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class GameClock : MonoBehaviour
    {
        public float minTickDelay;

        private int _goalTick;
        private System.Action<bool> _onFinishCallback;
        private bool _cancelled = false;
        /// <summary>
        /// The object whose tick is in progress. RunClock waits while this is non-null, so an
        /// object that never calls EndTick with itself stalls the clock.
        /// </summary>
        private IMapObject _currentObject;

        public System.Action OnStarted;
        public System.Action<bool> OnStopped;
        private List<IMapObject> _mapObjects = new List<IMapObject>();

        public int Time { get { return GameManager.State.Time; } }
        public bool IsRunning { get; private set; }
        public bool Success { get { return !_cancelled; } }

        public void AddObject(IMapObject obj)
        {
            if (!_mapObjects.Contains(obj))
            {
                _mapObjects.Add(obj);
            }
        }

        public void RemoveObject(IMapObject obj)
        {
            _mapObjects.Remove(obj);
        }

        public void Run(int numTicks, System.Action<bool> onFinish = null)
        {
            _goalTick = Time + numTicks;
            _onFinishCallback = onFinish;
            _cancelled = false;
            IsRunning = true;

            StartCoroutine(RunClock());
        }

        public void EndTick(IMapObject obj)
        {
            if (obj == _currentObject)
            {
                _currentObject = null;
            }
        }

        public void Cancel()
        {
            if (IsRunning)
            {
                _cancelled = true;
            }
        }

        private IEnumerator RunClock()
        {
            while (GameManager.State.Time < _goalTick && !_cancelled)
            {
                GameManager.State.AdvanceTime(1);
                var tickStartTime = UnityEngine.Time.time;

                foreach (var obj in _mapObjects)
                {
                    _currentObject = obj;
                    obj.Tick(GameManager.State.Time);
                    while (_currentObject != null)
                    {
                        yield return null;
                    }

                    if (_cancelled)
                    {
                        break;
                    }
                }

                // Pads each tick to at least minTickDelay scaled by AnimationSpeed. For example,
                // 0.5 × 2 gives 1 second, so a tick whose objects finished in 0.3 seconds waits
                // 0.7 more.
                if (UnityEngine.Time.time < tickStartTime + (minTickDelay * GameManager.Player.AnimationSpeed))
                {
                    yield return new WaitForSeconds(tickStartTime + (minTickDelay * GameManager.Player.AnimationSpeed) - UnityEngine.Time.time);
                }
            }

            IsRunning = false;
            _onFinishCallback.SafeInvoke(!_cancelled);
            OnStopped.SafeInvoke(!_cancelled);
        }
    }

}
