// A stand-in for the Unity engine's player loop: lifecycle calls, coroutines, time and the main thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The player loop. A host builds its scene, sets the serialized fields, calls <see cref="Wake"/>
    /// and then <see cref="Step"/> once a frame, in real time or with any delta it likes.
    /// </summary>
    public static class Loop
    {
        private static readonly List<MonoBehaviour> All = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        private static readonly MainThread Context = new();
        private static bool _woken;

        public static int Frame { get; private set; }

        /// <summary>Wakes every behaviour active in the scene, in the order they were added.</summary>
        public static void Wake()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Context.Owner = Thread.CurrentThread;
            _woken = true;
            foreach (var b in All.ToArray())
                if (!b.Awoken && b.gameObject.activeInHierarchy) Enable(b);
        }

        /// <summary>One frame: time moves on by <paramref name="delta"/> seconds, Start, Update, coroutines, then posted work.</summary>
        public static void Step(float delta)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Context.Owner = Thread.CurrentThread;
            Frame++;
            Time.deltaTime = delta;
            Time.time += delta;
            var live = All.FindAll(b => b.Awoken && b.isActiveAndEnabled);
            foreach (var b in live)
                if (!b.Started && b.isActiveAndEnabled) { b.Started = true; Call(b, "Start"); }
            foreach (var b in live)
                if (b.isActiveAndEnabled) Call(b, "Update");
            foreach (var b in live)
                foreach (var c in b.Running.ToArray()) c.Advance();
            Context.Pump();
        }

        /// <summary>Ends the scene: every behaviour is disabled and destroyed, and time starts again.</summary>
        public static void Reset()
        {
            foreach (var b in All.ToArray())
            {
                if (b.Awoken && b.isActiveAndEnabled) Disable(b);
                if (b.Awoken) Call(b, "OnDestroy");
            }
            All.Clear();
            Context.Pump();
            _woken = false;
            Time.time = 0;
            Time.deltaTime = 0;
        }

        internal static void Added(MonoBehaviour b)
        {
            All.Add(b);
            if (_woken && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(MonoBehaviour b)
        {
            if (!_woken) return;
            if (!b.Awoken) { b.Awoken = true; Call(b, "Awake"); }
            if (b.isActiveAndEnabled) Call(b, "OnEnable");
        }

        internal static void Disable(MonoBehaviour b)
        {
            if (!_woken || !b.Awoken) return;
            b.StopAllCoroutines();
            Call(b, "OnDisable");
        }

        private static void Call(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method is null && t is not null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{b.GetType().Name}.{name}: {e.InnerException}"); }
        }

        /// <summary>Work posted from other threads, run on the loop's thread once a frame.</summary>
        private sealed class MainThread : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
            public Thread Owner;

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == Owner) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(_ => { d(state); done.Set(); }, null);
                done.Wait();
            }

            public void Pump()
            {
                int n = _queue.Count;
                while (n-- > 0 && _queue.TryDequeue(out var work)) work.Item1(work.Item2);
            }
        }
    }

    /// <summary>A routine the loop resumes: after a frame, some seconds, another routine or an operation.</summary>
    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new();
        private object _waiting;
        private bool _nextFrame;
        private int _frame;
        private float _until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal bool Done { get; private set; }

        internal void Stop()
        {
            Done = true;
            _stack.Clear();
        }

        internal void Advance()
        {
            while (!Done)
            {
                if (_nextFrame && Loop.Frame <= _frame) return;
                switch (_waiting)
                {
                    case WaitForSeconds when Time.time < _until: return;
                    case Coroutine inner when !inner.Done: return;
                    case AsyncOperation op when !op.isDone: return;
                }
                _waiting = null;
                _nextFrame = false;

                var top = _stack.Peek();
                bool more = top.MoveNext();
                // The routine may have stopped itself, by turning its own object off.
                if (Done) return;
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Done = true; _owner.Running.Remove(this); }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); break;
                    case WaitForSeconds wait: _waiting = wait; _until = Time.time + wait.Seconds; return;
                    case Coroutine or AsyncOperation: _waiting = top.Current; return;
                    default: _nextFrame = true; _frame = Loop.Frame; return;
                }
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public class AsyncOperation
    {
        private volatile bool _done;
        public bool isDone => _done;
        internal void Finish() => _done = true;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        private static string _path;

        /// <summary>
        /// The folder a game keeps its files in: GALBERIO_DATA when set, else a folder under the
        /// user's local data; created if missing.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var path = _path ?? Environment.GetEnvironmentVariable("GALBERIO_DATA")
                    ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galberio");
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
            set => _path = value;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}
