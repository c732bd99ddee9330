/*
 * Checks the app's rules against one app instance shared by the InProcess collection. Plain checks
 * cover the BLE manager, the device, the schedule and the converters. Layout and touch checks run
 * on the looper thread through onMain. End-to-end checks drive a simulated pad and read the host's
 * notification list. Some tests put shared state back, by reopening the app or cancelling a
 * repeating alarm, because later tests use the same app.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Android.Views;
using AndroidHost;
using Massage.BLE;
using Xamarin.Forms;
using Xunit;

namespace Massage.Tests
{
    /// <summary>The rules that the jobs rest on, through the app started in this process.</summary>
    [Collection(InProcess.Name)]
    public class RuleTests
    {
        readonly AppInProcess app;
        public RuleTests(AppInProcess app) { this.app = app; }

        /// <summary>
        /// Reads the captured result right after Invoke, so it depends on Invoke finishing f before
        /// it returns.
        /// </summary>
        static T onMain<T>(Func<T> f)
        {
            T result = default(T);
            Looper.Invoke(() => result = f());
            return result;
        }

        /// <summary>
        /// Records the callback order as one string, so a test can compare the whole sequence at
        /// once.
        /// </summary>
        class Listener : MassageDevice.MassageListener
        {
            public string calls = "";
            public void OnStart(MassageDevice device) { calls += "start "; }
            public void OnStop(MassageDevice device) { calls += "stop "; }
        }

        /// <summary>
        /// Replaces applyChange with a counter, so a test sees how often the device applies a
        /// change.
        /// </summary>
        class CountingDevice : MassageDevice
        {
            public int changes;
            protected override void applyChange() { changes++; }
        }

        [Fact]
        public void ConnectedListTakesASuccessOnceAndLosesACleanDisconnectOrALostLink()
        {
            var manager = new BLEManager<MassageDevice>();
            var a = new MassageDevice();
            var b = new MassageDevice();
            manager.OnDeviceConnect(a, BLEDeviceError.None);
            // The repeated success must not add a second entry, and b's TimeOut connect adds none
            // and leaves b Ready.
            manager.OnDeviceConnect(a, BLEDeviceError.None);
            manager.OnDeviceConnect(b, BLEDeviceError.TimeOut);
            Assert.Equal(new[] { a }, manager.connectDevices);
            Assert.Equal(BLEDeviceState.Ready, b.Status);

            // A TimeOut disconnect keeps a in the list; only the Unknown error below removes it
            // and marks it Lost.
            manager.OnDeviceDisconnect(a, BLEDeviceError.TimeOut);
            Assert.Single(manager.connectDevices);
            manager.OnDeviceDisconnect(a, BLEDeviceError.Unknown);
            Assert.Equal(BLEDeviceState.Lost, a.Status);
            Assert.Empty(manager.connectDevices);

            // A clean disconnect removes b too, but returns it to Ready rather than Lost.
            manager.OnDeviceConnect(b, BLEDeviceError.None);
            manager.OnDeviceDisconnect(b, BLEDeviceError.None);
            Assert.Empty(manager.connectDevices);
            Assert.Equal(BLEDeviceState.Ready, b.Status);
        }

        [Fact]
        public void MassageDeviceStartsStopsAndSendsAModeChangeOnlyWhileWorking()
        {
            var device = new CountingDevice();
            var listener = new Listener();
            device.massageListener = listener;
            // Set before Start, so no change may be applied yet.
            device.Mode = 2;
            Assert.Equal(0, device.changes);

            device.Start();
            Assert.True(device.IsWorking);
            // Once the device is working, the expected total is two applyChange calls, even though
            // the second assignment repeats the value 3.
            device.Mode = 3;
            device.Mode = 3;
            Assert.Equal(2, device.changes);

            // Start, Start, Stop, Stop must leave the device stopped, with exactly four
            // alternating callbacks recorded.
            device.Start();
            device.Stop();
            device.Stop();
            Assert.False(device.IsWorking);
            Assert.Equal("start stop start stop ", listener.calls);
        }

        [Fact]
        public void ScheduleRunsItsCountSkipsWhilePausedAndStops()
        {
            // The last argument bounds the runs, so a count of 3 gives exactly 3 runs. A paused
            // job never runs, and a job stopped before its first interval never runs.
            int counted = 0, paused = 0, stopped = 0, untilFalse = 0, ranBeforeStop = 0;
            Schedule.Start(d => { counted++; return true; }, null, 0.05f, 3);
            var pause = Schedule.Start(d => { paused++; return true; }, null, 0.05f, 0);
            pause.pause = true;
            var stop = Schedule.Start(d => { stopped++; return true; }, null, 0.2f, 0);
            Schedule.Stop(stop);
            // The first run returns 1 < 2, which is true; the second returns 2 < 2, which is
            // false, so the count stops at 2.
            Schedule.Start(d => { untilFalse++; return untilFalse < 2; }, null, 0.05f, 0);
            var running = Schedule.Start(d => { ranBeforeStop++; return true; }, null, 0.01f, 0);
            // Waits for at least one run before stopping, so the check covers stopping a job that
            // is already running.
            AppInProcess.Until(() => ranBeforeStop > 0, 5);
            Looper.Invoke(() => Schedule.Stop(running));
            int ran = ranBeforeStop;
            // The 600 ms wait is also the time the other jobs have to reach their expected counts.
            System.Threading.Thread.Sleep(600);
            Assert.Equal(ran, ranBeforeStop);
            Assert.Equal(3, counted);
            Assert.Equal(0, paused);
            Assert.Equal(0, stopped);
            Assert.Equal(2, untilFalse);
        }

        [Fact]
        public void FlagsConverterReadsLettersAndFullNames()
        {
            var converter = new AbsoluteLayoutFlagsRectangleConverter();
            // Parts map in order to X, Y, Width and Height. The letter or full name picks the flag
            // whatever slot it sits in, so H in the Y slot gives HeightProportional.
            var letters = (AbsoluteLayoutFlagsRectangle)converter.ConvertFromInvariantString("N,H,W,X");
            var names = (AbsoluteLayoutFlagsRectangle)converter.ConvertFromInvariantString("N,N,WidthProportional,HeightProportional");
            Assert.Equal(new[] { AbsoluteLayoutFlags.None, AbsoluteLayoutFlags.HeightProportional, AbsoluteLayoutFlags.WidthProportional, AbsoluteLayoutFlags.XProportional },
                new[] { letters.X, letters.Y, letters.Width, letters.Height });
            Assert.Equal(AbsoluteLayoutFlags.HeightProportional, names.Height);
            // Three parts instead of four must throw.
            Assert.ThrowsAny<Exception>(() => converter.ConvertFromInvariantString("N,N,W"));
        }

        [Fact]
        public void MyAbsoluteLayoutScalesEachSideByItsFlagAndAddsTheConstant()
        {
            // On a 400 by 200 layout the child resolves to X = 20 + 0, Y = 0.5 × 200 − 10 = 90,
            // Width = 1 × 400 − 40 = 360 and Height = 50 + 0, with the constants added after
            // scaling.
            var bounds = onMain(() => {
                var layout = new MyAbsoluteLayout { IsPlatformEnabled = true };
                var child = new BoxView { IsPlatformEnabled = true };
                child.SetValue(MyAbsoluteLayout.LayoutBoundsProperty, new Rectangle(20, 0.5, 1, 50));
                child.SetValue(MyAbsoluteLayout.LayoutBoundsFlagsProperty, new AbsoluteLayoutFlagsRectangleConverter().ConvertFromInvariantString("N,H,W,N"));
                child.SetValue(MyAbsoluteLayout.LayoutConstantBoundsProperty, new Rectangle(0, -10, -40, 0));
                var hidden = new BoxView { IsPlatformEnabled = true, IsVisible = false };
                var placed = new BoxView { IsPlatformEnabled = true };
                // Proportional X and Y are plain fractions of the layout size: 0.25 × 400 = 100
                // and 0.5 × 200 = 100, not fractions of the space left after the 10 by 10 child.
                placed.SetValue(MyAbsoluteLayout.LayoutBoundsProperty, new Rectangle(0.25, 0.5, 10, 10));
                placed.SetValue(MyAbsoluteLayout.LayoutBoundsFlagsProperty, new AbsoluteLayoutFlagsRectangleConverter().ConvertFromInvariantString("X,Y,N,N"));
                layout.Children.Add(child);
                layout.Children.Add(hidden);
                layout.Children.Add(placed);
                layout.Layout(new Rectangle(0, 0, 400, 200));
                return new[] { child.Bounds, hidden.Bounds, placed.Bounds };
            });
            Assert.Equal(new Rectangle(20, 90, 360, 50), bounds[0]);
            // An invisible child keeps the unset bounds (0, 0, -1, -1).
            Assert.Equal(new Rectangle(0, 0, -1, -1), bounds[1]);
            Assert.Equal(new Rectangle(100, 100, 10, 10), bounds[2]);
        }

        [Fact]
        public void ListPickerStartsADragAgainAfterACancelledOne()
        {
            int starts = onMain(() => {
                var picker = new ListPicker();
                int n = 0;
                picker.onItemDragStart += () => n++;
                var renderer = new Massage.Droid.ListPickerRenderer();
                renderer.SetElement(picker);
                // A cancelled Down, Move pair followed by a full drag must fire onItemDragStart
                // twice, so the cancel must not stop the next Down from starting a drag.
                foreach (var action in new[] { MotionEventActions.Down, MotionEventActions.Move, MotionEventActions.Cancel,
                        MotionEventActions.Down, MotionEventActions.Move, MotionEventActions.Up })
                    renderer.DispatchTouchEvent(new MotionEvent(action, 0, 0));
                return n;
            });
            Assert.Equal(2, starts);
        }

        [Fact]
        public void StatusTextNamesOnlyTheNotConnectedAndConnectingStates()
        {
            var converter = new ConnectStatusTextConverter();
            Func<BLEDeviceState, object> text = s => converter.Convert(s, typeof(string), null, CultureInfo.InvariantCulture);
            Assert.Equal("Not connected", text(BLEDeviceState.Ready));
            Assert.Equal("Connecting", text(BLEDeviceState.Connecting));
            // Connected and Lost both map to an empty string.
            Assert.Equal("", text(BLEDeviceState.Connected));
            Assert.Equal("", text(BLEDeviceState.Lost));
        }

        [Fact]
        public void PadNotificationsSetTheSkinAndCountTheBeats()
        {
            var page = (DeviceListPage)Platform.CurrentPage;
            // The device is found by its advertised name, then driven through SimulatedPad 2, with
            // Connect and Disconnect run on the looper.
            AppInProcess.Until(() => page.bleManager.devices.Any(d => d.DeviceName == "Pad2@TouchRob"), 5);
            var device = page.bleManager.devices.First(d => d.DeviceName == "Pad2@TouchRob");
            Looper.Invoke(device.Connect);
            AppInProcess.Until(() => device.IsConnected && device.Battery == 65, 5);
            System.Threading.Thread.Sleep(1000);
            device.Start();
            AppInProcess.Until(() => device.OnSkin && device.Beat >= 2, 5);
            SimulatedPad.Get(2).Do("off-skin");
            AppInProcess.Until(() => !device.OnSkin, 5);
            // While the pad is off skin, the beat count must hold still for 1.5 s, then grow again
            // once it is back on skin.
            int beats = device.Beat;
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(beats, device.Beat);
            SimulatedPad.Get(2).Do("on-skin");
            AppInProcess.Until(() => device.OnSkin && device.Beat > beats, 5);
            device.Stop();
            // Stop must reach the pad, whose Working flag turns false.
            AppInProcess.Until(() => !SimulatedPad.Get(2).Working, 5);
            Looper.Invoke(device.Disconnect);
        }

        [Fact]
        public void AlarmNotifiesAtItsTimeAndRepeats()
        {
            // Notifications read as title, colon, message.
            App.alarmManager.CreateAlarm(DateTime.Now.AddSeconds(2), "Stretch", "time to stretch", false, TimeSpan.Zero);
            App.alarmManager.CreateAlarm(DateTime.Now.AddSeconds(2), "Drink", "have some water", true, TimeSpan.FromSeconds(1));
            AppInProcess.Until(() => Host.Notifications.Contains("Stretch: time to stretch"), 5);
            // Drink repeats every second after its first firing, so three notices are expected
            // within 8 s.
            AppInProcess.Until(() => Host.Notifications.Count(n => n == "Drink: have some water") >= 3, 8);
            // Cancelled so the repeating alarm does not keep firing into later tests that share
            // the app.
            App.alarmManager.CancelAlarm("Drink");
            // The one-off alarm also logs its title, message and repeat flag.
            Assert.Contains("Stretch   time to stretch   False", app.Log);
        }

        [Fact]
        public void AlarmComesWithTheAppInTheBackground()
        {
            // Sends the app home first, so the alarm must fire while the app is inactive.
            Host.Execute("home");
            AppInProcess.Until(() => !App.instance.isActive, 5);
            App.alarmManager.CreateAlarm(DateTime.Now.AddSeconds(2), "Rest", "lie down", false, TimeSpan.Zero);
            AppInProcess.Until(() => Host.Notifications.Contains("Rest: lie down"), 5);
            // Brings the app back to the foreground for the tests that follow.
            Host.Execute("open");
            AppInProcess.Until(() => App.instance.isActive, 5);
        }

        [Fact]
        public void AlarmCancelledBeforeItsTimeGivesNothing()
        {
            App.alarmManager.CreateAlarm(DateTime.Now.AddSeconds(2), "Walk", "go for a walk", false, TimeSpan.Zero);
            App.alarmManager.CancelAlarm("Walk");
            // Waits 3.5 s, past the 2 s due time, before checking that nothing was notified and
            // nothing crashed.
            System.Threading.Thread.Sleep(3500);
            Assert.DoesNotContain("Walk: go for a walk", Host.Notifications);
            Assert.Empty(Host.Crashes);
        }
    }
}
