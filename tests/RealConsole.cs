using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using HarmonyLib;
using LE.View;

namespace Jalromex.Tests
{
    /// <summary>
    /// The WPF dispatcher made synchronous (../shared/wpf-on-linux.md, "The real Console in a test"), so that the
    /// program's own start runs here: ConsoleViewManager.init makes the Console, Console.start runs the Player.
    /// </summary>
    public static class RealConsole
    {
        /// <summary>
        /// Made without running a constructor; Application.Current and every
        /// DispatcherObject.Dispatcher return these.
        /// </summary>
        private static readonly Application s_application = (Application)RuntimeHelpers.GetUninitializedObject(typeof(Application));
        private static readonly Dispatcher s_dispatcher = (Dispatcher)RuntimeHelpers.GetUninitializedObject(typeof(Dispatcher));

        /// <summary>
        /// Runs when the test assembly loads, before any test touches a WPF type, so Dispatcher's
        /// static constructor is skipped before it can run.
        /// </summary>
        [ModuleInitializer]
        internal static void install()
        {
            var harmony = new Harmony("jalromex.tests.dispatcher");
            Assembly windowsBase = typeof(Dispatcher).Assembly;
            // A prefix returning false skips the original; the result-setting prefixes also supply
            // its return value.
            harmony.Patch(typeof(Dispatcher).TypeInitializer, prefix: skip(nameof(Skip)));
            harmony.Patch(windowsBase.GetType("MS.Internal.AvTrace").GetMethod("ShouldCreateTraceSources", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), prefix: skip(nameof(False)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(Application), "Current"), prefix: skip(nameof(CurrentApplication)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(DispatcherObject), "Dispatcher"), prefix: skip(nameof(TheDispatcher)));
            harmony.Patch(AccessTools.Method(typeof(Dispatcher), "CheckAccess"), prefix: skip(nameof(True)));
            harmony.Patch(AccessTools.Method(typeof(Dispatcher), "VerifyAccess"), prefix: skip(nameof(Skip)));
            // Only non-generic Invoke and BeginInvoke overloads that take a Delegate or an Action
            // are replaced; the generic ones keep their own code.
            foreach (MethodInfo method in typeof(Dispatcher).GetMethods().Where(m => (m.Name == "Invoke" || m.Name == "BeginInvoke") && !m.IsGenericMethod
                && m.GetParameters().Any(p => p.ParameterType == typeof(Delegate) || p.ParameterType == typeof(Action))))
            {
                harmony.Patch(method, prefix: skip(nameof(RunNow)));
            }
        }

        private static HarmonyMethod skip(string name) { return new HarmonyMethod(typeof(RealConsole).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)); }
        private static bool Skip() { return false; }
        private static bool False(ref bool __result) { __result = false; return false; }
        private static bool True(ref bool __result) { __result = true; return false; }
        private static bool CurrentApplication(ref Application __result) { __result = s_application; return false; }
        private static bool TheDispatcher(ref Dispatcher __result) { __result = s_dispatcher; return false; }

        /// <summary>
        /// Runs the delegate at once on the calling thread, so BeginInvoke is synchronous too.
        /// Arguments after the delegate are flattened out of object[], and priority, timeout and
        /// token are dropped.
        /// </summary>
        private static bool RunNow(object[] __args)
        {
            int index = Array.FindIndex(__args, a => a is Delegate);
            var method = (Delegate)__args[index];
            var args = new List<object>();
            foreach (object arg in __args.Skip(index + 1))
            {
                if (arg is object[] more) args.AddRange(more);
                else if (!(arg is TimeSpan || arg is DispatcherPriority || arg is CancellationToken)) args.Add(arg);
            }
            // Only as many arguments as the delegate's Invoke takes are passed. The rethrow keeps
            // the inner exception's type and stack.
            try { method.DynamicInvoke(args.Take(method.GetType().GetMethod("Invoke").GetParameters().Length).ToArray()); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            // No __result is set, so callers get null in place of a DispatcherOperation or a
            // return value.
            return false;
        }

        /// <summary>
        /// ConsoleViewManager.init, the program's own start of the model, on a manager without views: it stops where it
        /// first touches one, once the Console and the licence manager are made.
        /// </summary>
        public static ConsoleViewManager init()
        {
            // No constructor runs, so the manager has no views.
            var manager = (ConsoleViewManager)RuntimeHelpers.GetUninitializedObject(typeof(ConsoleViewManager));
            try { call(manager, "init"); }
            catch (TargetInvocationException) { }
            return manager;
        }

        /// <summary>init, then the Console's start, which runs the Player.</summary>
        public static LE.Model.Console start(Action<LE.Model.Console> beforeStart = null)
        {
            LE.Model.Console console = init().Console;
            beforeStart?.Invoke(console);
            console.start();
            return console;
        }

        /// <summary>A private method of the manager (its save and load of the model).</summary>
        public static object call(ConsoleViewManager manager, string name, params object[] args)
        {
            // Fails with NullReferenceException if no private instance method has this name;
            // exceptions thrown inside arrive wrapped in TargetInvocationException.
            return typeof(ConsoleViewManager).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, args);
        }

        /// <summary>A main view that does nothing, for the commands that show their result in it.</summary>
        public static IMainView MainView { get; } = DispatchProxy.Create<IMainView, NoView>();

        public class NoView : DispatchProxy
        {
            protected override object Invoke(MethodInfo method, object[] args)
            {
                // Every call returns the default: zero or false for value types, null for
                // reference types and void.
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }
    }
}
