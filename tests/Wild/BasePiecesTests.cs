/*
 * Tests of shared base pieces: Singleton instance lookup, Config registration with clamping and
 * change events resolved through a ValueRegistry, AsyncJob's single completion, ValueHistory
 * trimming to a time window, UnityThread dispatch to the main thread, and StateMachine
 * transitions. Where engine behaviour matters, tests advance it with Player.Frame, and Dispose
 * resets Player after each test.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvofen;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;

namespace Tests.BasePieces
{
    public class BasePiecesTests : IDisposable
    {
        public void Dispose() => Player.Reset();

        /// <summary>
        /// An empty subclass, so its Instance belongs to a type that nothing else creates.
        /// </summary>
        class Solo : Singleton<Solo> { }

        [Fact]
        public void SingletonInstanceIsTheLiveComponentAndNullOnceItIsDestroyed()
        {
            Assert.Null(Solo.Instance);
            var first = new GameObject("solo").AddComponent<Solo>();
            Assert.Same(first, Solo.Instance);
            // Destroy takes effect at the frame's end, so Player.Frame must run before Instance
            // reads as null. The check uses ==, because Unity objects compare equal to null once
            // destroyed.
            UnityEngine.Object.Destroy(first.gameObject);
            Player.Frame();
            Assert.True(Solo.Instance == null);
            var second = new GameObject("solo2").AddComponent<Solo>();
            Assert.Same(second, Solo.Instance);
        }

        [Fact]
        public void ConfigClampsTellsChangesAndIsFoundThroughTheValueRegistry()
        {
            // The default 150 is above the maximum 100, so the value starts clamped at 100.
            var config = Config.RegisterFloat("Tests.Config.Distance", 150f, 0f, 100f, "test");
            Assert.Equal(100f, config.Value);
            // Registering the same name again returns the existing object with its first range
            // kept: 42.5 is accepted below despite this call's maximum of 1.
            Assert.Same(config, Config.RegisterFloat("Tests.Config.Distance", 1f, 0f, 1f, "again"));
            // A clamped default does not count as a modification.
            Assert.False(config.modified);

            var registry = new global::Wild.Utils.ValueRegistry();
            registry.RegisterProvider(new ConfigValueProvider());
            // The "config:" prefix is resolved by the registered ConfigValueProvider.
            var value = registry.Resolve("config:Tests.Config.Distance");
            Assert.Same(config, value);
            int changes = 0;
            value.OnChanged += () => changes++;

            config.Value = 42.5f;
            config.Value = 42.5f;
            // Setting 42.5 again is no change and raises no event; -3 is clamped to the minimum 0
            // and does, giving 2 changes.
            config.Value = -3f;
            Assert.Equal(2, changes);
            Assert.Equal(0f, config.Value);
            Assert.True(config.modified);
            Assert.Equal("0", value.ToString());
            // An unknown config name resolves to null rather than throwing.
            Assert.Null(registry.Resolve("config:Tests.Config.Missing"));

            var mode = Config.RegisterIntEnum("Tests.Config.Mode", DayOfWeek.Friday, "test");
            // The enum is held as an int; EnumValue converts it back.
            mode.Value = (int)DayOfWeek.Monday;
            Assert.Equal(DayOfWeek.Monday, mode.EnumValue);
            var flag = Config.RegisterBool("Tests.Config.Flag", true, "test");
            Assert.Same(flag, Config.GetVariable("Tests.Config.Flag") as ConfigBool);
        }

        [Fact]
        public void AsyncJobEndsOnceWithItsResultOrItsCancel()
        {
            var done = new AsyncJob<string>();
            var told = 0;
            done.OnFinished += j => told++;
            done.Finish("thumb");
            done.Cancel();
            // The first Finish wins: the later Cancel and Finish leave status and result alone,
            // and OnFinished fires once.
            done.Finish(new WildException("late"));
            Assert.Equal((AsyncJob<string>.Status.Finished, "thumb", 1), (done.status, done.result, told));

            var source = new CancellationTokenSource();
            var canceled = new AsyncJob<string>(source);
            AsyncJob<string> seen = null;
            canceled.OnFinished += j => seen = j;
            source.Cancel(); // as CaptureManager cancels a delayed request through its source
            // The source was canceled before Finish, so the job ends Canceled with no result, and
            // OnFinished receives the job itself.
            canceled.Finish("too late");
            Assert.Same(canceled, seen);
            Assert.Equal(AsyncJob<string>.Status.Canceled, canceled.status);
            Assert.Null(canceled.result);

            var failed = new AsyncJob<string>();
            // Finishing with an exception marks the job Failed and keeps the exception.
            failed.Finish(new WildException("upload failed"));
            Assert.Equal(AsyncJob<string>.Status.Failed, failed.status);
            Assert.Equal("upload failed", failed.exception.Message);
        }

        [Fact]
        public void ValueHistoryKeepsTheNewestSamplesThatCoverItsWindow()
        {
            // Keeps the newest samples until their times cover 0.1. With 0.03 each, 6, 5 and 4 sum
            // to 0.09, and adding 3 reaches 0.12, so four samples remain, newest first.
            var history = new ValueHistory<Vector3> { deltaTimeLimit = 0.1f };
            for (int i = 1; i <= 6; i++)
                history.AddValue(0.03f, new Vector3(i, 0, 0));
            Assert.Equal(new[] { 6f, 5f, 4f, 3f }, history.Select(s => s.Item2.x).ToArray());
            Assert.All(history, s => Assert.Equal(0.03f, s.Item1));
            // 0.5 alone covers the window, so every older sample is dropped.
            history.AddValue(0.5f, Vector3.up); // covers the whole window by itself
            Assert.Equal(new[] { Vector3.up }, history.Select(s => s.Item2).ToArray());
            // 0.03 plus 0.5 covers the window, so two samples remain.
            history.AddValue(0.03f, Vector3.right);
            Assert.Equal(new[] { Vector3.right, Vector3.up }, history.Select(s => s.Item2).ToArray());
            history.Clear();
            Assert.Empty(history);
        }

        [Fact]
        public void UnityThreadRunsWorkFromAnotherThreadOnTheMainThreadInAFrame()
        {
            UnityThread.initUnityThread(false);
            int mainThread = Thread.CurrentThread.ManagedThreadId, ranOn = 0;
            // The worker blocks until the main thread runs its action during a frame.
            var worker = Task.Run(() => UnityThread.ExecuteOnMainThreadAndWait(new AutoResetEvent(false), () => ranOn = Thread.CurrentThread.ManagedThreadId));
            // With no frame run yet, the worker cannot finish within 100 ms.
            Assert.False(worker.Wait(100));
            Assert.True(Player.FramesUntil(() => worker.IsCompleted, 5f));
            Assert.Equal(mainThread, ranOn);

            var order = "";
            // Queued actions wait for the next frame and then run in the order they were queued.
            UnityThread.executeInUpdate(() => order += "a");
            UnityThread.executeInUpdate(() => order += "b");
            Assert.Equal("", order);
            Player.Frame();
            Assert.Equal("ab", order);
        }

        [Fact]
        public void StateMachineMovesOnAndTellsTheTransition()
        {
            var owner = new object();
            var machine = new StateMachine<Tool.Mode, object>(owner, Tool.Mode.HomeSpace);
            var seen = new System.Collections.Generic.List<(Tool.Mode, Tool.Mode)>();
            machine.OnStateChanged += (from, to) => seen.Add((from, to));
            Assert.True(machine.ChangeState(Tool.Mode.WorkSpace));
            // Moving to the current state returns false and raises no event.
            Assert.False(machine.ChangeState(Tool.Mode.WorkSpace));
            Assert.True(machine.ChangeState(Tool.Mode.HomeSpace));
            Assert.Equal(new[] { (Tool.Mode.HomeSpace, Tool.Mode.WorkSpace), (Tool.Mode.WorkSpace, Tool.Mode.HomeSpace) }, seen);
            // PreviousState is the state left by the last change, not the initial one.
            Assert.Equal((Tool.Mode.HomeSpace, Tool.Mode.WorkSpace), (machine.State, machine.PreviousState));
            Assert.Same(owner, machine.owner);
        }
    }
}
