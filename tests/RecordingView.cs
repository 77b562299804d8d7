using System.Globalization;
using System.Reflection;
using SerialLinkLib;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialLinkLib.Tests
{
    /// <summary>
    /// An IViewGripper that records each call as "Name(arg,...)"; Log records its text alone.
    /// </summary>
    public class RecordingView : DispatchProxy
    {
        private readonly List<string> calls = [];

        public static (IViewGripper View, RecordingView Record) Create()
        {
            IViewGripper view = Create<IViewGripper, RecordingView>();
            return (view, (RecordingView)(object)view);
        }

        public List<string> Calls
        {
            get { lock (calls) return [.. calls]; }
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var shown = method!.Name == "Log" ? args![..1] : args!;
            lock (calls) calls.Add(method.Name + "(" + string.Join(",", shown.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))) + ")");
            return method.ReturnType == typeof(bool) ? false : null;
        }

        /// <summary>
        /// Waits up to five seconds until the call has been made count times.
        /// </summary>
        public bool WaitFor(string call, int count = 1)
        {
            for (int i = 0; i < 100 && Calls.Count(c => c == call) < count; ++i)
            {
                Thread.Sleep(50);
            }
            return Calls.Count(c => c == call) >= count;
        }
    }
}
