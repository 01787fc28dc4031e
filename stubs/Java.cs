// Stand-in for the Java runtime types that the app sees through the .NET for Android bindings:
// Java.Lang, Java.Lang.Reflect, Java.IO, Java.Util, Java.Util.Concurrent, Java.Interop and
// Android.Runtime. Reflection is answered from the stand-in's own .NET types.
using System.Collections.Concurrent;
using System.Reflection;

namespace Java.Lang
{
    /// <summary>
    /// The real Java.Lang.Object.Dispose releases the handle to its Java peer; in this stub the
    /// body is empty.
    /// </summary>
    public class Object : IDisposable
    {
        public Class Class => new(GetType());
        public virtual void Dispose() { }
    }

    public interface IRunnable { void Run(); }

    public class Runnable : Object, IRunnable
    {
        readonly Action _action;
        public Runnable(Action action) { _action = action; }
        public void Run() => _action();
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public sealed class Integer : Object
    {
        public static readonly Class Type = new(typeof(int));
        public Integer(int value) { Value = value; }
        public int Value { get; }
    }

    public sealed class Class : Object
    {
        internal Class(System.Type type) { ClrType = type; }
        internal System.Type ClrType { get; }

        /// <summary>Finds a method by its Java name, hidden ones included, as Java reflection does.</summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            // Java matches the method name exactly; this stub upper-cases its first character to
            // reach the .NET member of that name.
            var clrName = char.ToUpperInvariant(name[0]) + name[1..];
            var method = ClrType.GetMethod(clrName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                parameterTypes.Select(p => p.ClrType).ToArray());
            return method is null ? throw new NoSuchMethodException(name) : new Reflect.Method(method);
        }
    }

    public class NoSuchMethodException : System.Exception
    {
        public NoSuchMethodException(string message) : base(message) { }
    }

    public class IllegalArgumentException : System.Exception
    {
        public IllegalArgumentException(string message) : base(message) { }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        readonly MethodInfo _method;
        internal Method(MethodInfo method) { _method = method; }

        public Java.Lang.Object? Invoke(Java.Lang.Object? receiver, params Java.Lang.Object[] args) =>
            (Java.Lang.Object?)_method.Invoke(receiver,
                args.Select(a => a is Java.Lang.Integer i ? (object)i.Value : a).ToArray());
    }
}

namespace Java.IO
{
    public class IOException : System.Exception
    {
        public IOException(string message) : base(message) { }
    }

    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        /// <summary>
        /// With a null parent this stub roots the child at "/", whereas Java's File acts as if the
        /// one-argument constructor were given the child alone.
        /// </summary>
        public File(File? parent, string child) : this(System.IO.Path.Combine(parent?.AbsolutePath ?? "/", child)) { }
        public string AbsolutePath { get; }
        public bool Exists() => System.IO.File.Exists(AbsolutePath) || Directory.Exists(AbsolutePath);

        public bool Delete()
        {
            // Only files are deleted here, so an empty directory gives false, where Java's
            // File.delete removes it.
            if (!System.IO.File.Exists(AbsolutePath)) return false;
            System.IO.File.Delete(AbsolutePath);
            return true;
        }

        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid _value;
        UUID(Guid value) { _value = value; }
        public static UUID FromString(string text) => new(Guid.Parse(text));
        public override string ToString() => _value.ToString();
    }

    public interface IList
    {
        int Size();
        Java.Lang.Object? Get(int index);
    }

    public sealed class ArrayList : Java.Lang.Object, IList
    {
        readonly List<Java.Lang.Object> _items;
        public ArrayList(IEnumerable<Java.Lang.Object> items) { _items = items.ToList(); }
        public int Size() => _items.Count;
        public Java.Lang.Object? Get(int index) => _items[index];
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor { void Execute(Java.Lang.IRunnable command); }

    public interface IExecutorService : IExecutor { void Shutdown(); }

    public static class Executors
    {
        public static IExecutorService NewSingleThreadExecutor() => new SingleThreadExecutor();

        /// <summary>One worker thread that runs the submitted commands in order until shut down.</summary>
        sealed class SingleThreadExecutor : Java.Lang.Object, IExecutorService
        {
            readonly BlockingCollection<Java.Lang.IRunnable> _queue = new();

            public SingleThreadExecutor()
            {
                new Thread(() =>
                {
                    foreach (var command in _queue.GetConsumingEnumerable())
                        command.Run();
                }) { IsBackground = true, Name = "executor" }.Start();
            }

            public void Execute(Java.Lang.IRunnable command)
            {
                // After shutdown a Java executor throws RejectedExecutionException; this stub
                // drops the command without a sign.
                try { _queue.Add(command); }
                catch (InvalidOperationException) { } // shut down: the command is rejected
            }

            public void Shutdown() => _queue.CompleteAdding();
        }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this Java.Lang.Object instance) where TResult : class =>
            (TResult)(object)instance;
    }
}
