// Stand-in for Android.OS: the main looper (one thread that runs posted and delayed work in time
// order), Handler, Build (the device runs API level 34), Bundle, external storage and
// ParcelFileDescriptor.
using JalvaTro.StandIn;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        public static Looper? MainLooper { get; } = new();
        readonly List<(long Due, long Seq, Action Action, object? Token)> _queue = new();
        Thread? _thread;
        long _seq;
        bool _quit;

        public static Looper? MyLooper() => Thread.CurrentThread == MainLooper!._thread ? MainLooper : null;

        internal void Post(Action action, long delayMs = 0, object? token = null)
        {
            lock (_queue)
            {
                _queue.Add((System.Environment.TickCount64 + delayMs, _seq++, action, token));
                Monitor.PulseAll(_queue);
            }
        }

        internal void Remove(object token)
        {
            lock (_queue) _queue.RemoveAll(e => ReferenceEquals(e.Token, token));
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        internal void Invoke(Action action)
        {
            if (MyLooper() == this) { action(); return; }
            using var done = new ManualResetEventSlim(false);
            Exception? error = null;
            Post(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            while (!done.Wait(100))
                if (_quit) return;
            if (error is not null) throw error;
        }

        internal void Start()
        {
            _thread = new Thread(Loop) { Name = "main" };
            _thread.Start();
        }

        internal void Quit()
        {
            lock (_queue) { _quit = true; Monitor.PulseAll(_queue); }
        }

        void Loop()
        {
            while (true)
            {
                Action next;
                lock (_queue)
                {
                    while (true)
                    {
                        if (_quit) return;
                        var now = System.Environment.TickCount64;
                        var ready = _queue.Where(e => e.Due <= now).OrderBy(e => e.Due).ThenBy(e => e.Seq).ToList();
                        if (ready.Count > 0)
                        {
                            next = ready[0].Action;
                            _queue.Remove(ready[0]);
                            break;
                        }
                        var wait = _queue.Count == 0 ? 1000 : _queue.Min(e => e.Due) - now;
                        Monitor.Wait(_queue, (int)Math.Clamp(wait, 1, 1000));
                    }
                }
                try { next(); }
                catch (Exception ex) { Device.Show("crash " + ex); Device.Stop(); return; }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;
        public Handler(Looper looper) { _looper = looper; }
        public bool PostDelayed(Java.Lang.IRunnable runnable, long delayMillis)
        {
            _looper.Post(runnable.Run, delayMillis, runnable);
            return true;
        }
        public void RemoveCallbacks(Java.Lang.IRunnable runnable) => _looper.Remove(runnable);
    }

    public sealed class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { Kitkat = 19, N = 24, O = 26, P = 28, S = 31, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at 34 in this stub, unlike Android, which reports the running device's API
            /// level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => new(Device.DataPath("sdcard", "."));
    }

    public enum ParcelFileMode { ReadOnly = 0x10000000 }

    public sealed class ParcelFileDescriptor : Java.Lang.Object
    {
        ParcelFileDescriptor(string path) { Path = path; }
        internal string Path { get; }

        public static ParcelFileDescriptor Open(Java.IO.File file, ParcelFileMode mode) =>
            System.IO.File.Exists(file.AbsolutePath)
                ? new ParcelFileDescriptor(file.AbsolutePath)
                : throw new Java.IO.IOException("No such file: " + file.AbsolutePath);
    }
}
