/*
 * Tests that drive the Phidget components and their WinForms skins against a simulated driver.
 * Each test plugs simulated boards in and out, writes values from whichever side it is testing,
 * and asserts what reaches the component, the board, the skin's controls and the events. Boards
 * live in one static simulated manager, so a test unplugs its boards in a finally block to keep
 * them from binding to components in later tests. Two helpers read the skins: one searches the
 * control tree by type, the other reads private fields by reflection. The last test routes servo
 * commands through a shared dictionary reached by URL.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MeldaRel.Networking;
using MeldaRel.Phidgets;
using MeldaRel.Phidgets.UI;
using Phidget21COM;
using Xunit;

namespace MeldaRel.Tests {
    public class PhidgetsTests {
        /// <summary>
        /// Shared by all tests. A board plugged here stays visible to every component created
        /// anywhere until it is unplugged.
        /// </summary>
        private static readonly PhidgetManager Driver = PhidgetManager.Simulated;

        /// <summary>
        /// Walks the tree depth-first and yields a matching control before its own children; the
        /// root c is never yielded. The order follows each Controls collection, which is what lets
        /// tests index results such as sliders[3].
        /// </summary>
        private static IEnumerable<T> All<T>(Control c) where T : Control {
            foreach (Control child in c.Controls) {
                if (child is T) yield return (T)child;
                foreach (T t in All<T>(child)) yield return t;
            }
        }

        /// <summary>
        /// Finds only private instance fields declared on the runtime type itself. A wrong name
        /// makes GetField return null, so GetValue throws.
        /// </summary>
        private static T Field<T>(object o, string name) {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void ComponentsBindToBoardsOfTheirKindAsTheyComeAndGo() {
            // Two boards of the same kind with serials 11 and 12. Only early is plugged before any
            // component exists.
            ServoBoard early = new ServoBoard(11), late = new ServoBoard(12);
            Driver.Plug(early);
            using (Servo a = new Servo())
            using (Servo b = new Servo())
            using (TextLCD lcd = new TextLCD()) {
                List<string> seen = new List<string>();
                // Each component holds at most one board: a takes serial 11 first, so b stays free
                // until late appears.
                b.Attach += (s, e) => seen.Add("attach " + b.PhidgetDevice.Name + " " + b.PhidgetDevice.SerialNumber);
                b.Detach += (s, e) => seen.Add("detach " + (b.PhidgetDevice == null));
                // A component built after a matching board is plugged attaches at once, with no
                // event needed.
                Assert.True(a.Attached);
                Assert.Equal(11, a.PhidgetDevice.SerialNumber);
                Assert.False(b.Attached);
                Driver.Plug(late);
                Driver.Unplug(late);
                // Plugging and then unplugging serial 12 gives exactly one attach and one detach
                // on b. PhidgetDevice is already null when Detach runs.
                Assert.Equal(new[] { "attach phidgetservo 12", "detach True" }, seen);
                Assert.False(b.Attached);
                // The LCD never attaches because no TextLCD board is plugged, so binding depends
                // on the board's kind.
                Assert.False(lcd.Attached);
                Driver.Unplug(early);
                Assert.False(a.Attached);
            }
        }

        [Fact]
        public void ServoMovesMotorsAndItsSkinDrivesThem() {
            ServoBoard board = new ServoBoard(21);
            Driver.Plug(board);
            try {
                using (Servo servo = new Servo())
                using (ServoSkin skin = new ServoSkin()) {
                    List<string> seen = new List<string>();
                    servo.PositionChange += (s, e) => seen.Add("position " + e.Index + "=" + e.Position);
                    servo.MotorPositionChange += (s, e) => seen.Add("motor " + e.Index + "=" + e.Value);
                    // The simulated servo board exposes four motors.
                    Assert.Equal(4, servo.Motors.Count);
                    servo.Motors[2].Position = 45;
                    Assert.Equal(45f, board.get_MotorPosition(2));
                    Assert.Equal(45f, servo.Motors[2].Position);
                    // One position write raises MotorPositionChange before PositionChange, and
                    // both carry the same index and value.
                    Assert.Equal(new[] { "motor 2=45", "position 2=45" }, seen);
                    // This writes 200, but the skin's slider for motor 3 later reads 180.
                    servo.Motors[3].Position = 200;

                    skin.Servo = servo;
                    TrackBar[] sliders = All<TrackBar>(skin).ToArray();
                    Assert.Equal(4, sliders.Length);
                    Assert.Equal(180, sliders[3].Value);
                    sliders[1].Value = 30;
                    // Assigning TrackBar.Value in code does not raise Scroll, so the private
                    // handler is invoked directly to stand in for a user drag.
                    skin.GetType().GetMethod("motorTrackBar_Scroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(skin, new object[] { sliders[1], EventArgs.Empty });
                    Assert.Equal(30f, board.get_MotorPosition(1));
                    // The position label puts a newline between the caption and the value.
                    Assert.Contains(All<Label>(skin), l => l.Text == "Position\n30");
                    Assert.Contains("Serial# 21", All<GroupBox>(skin).First().Text);
                }
            } finally { Driver.Unplug(board); }
        }

        [Fact]
        public void TextLCDSplitsTextOverRowsAndItsSkinTypesOnIt() {
            TextLCDBoard board = new TextLCDBoard(31);
            using (TextLCD unplugged = new TextLCD()) {
                // Display keeps its text even with no board attached.
                unplugged.Display = "no panel yet";
                Assert.Equal("no panel yet", unplugged.Display);
            }
            Driver.Plug(board);
            try {
                using (TextLCD lcd = new TextLCD())
                using (TextLCDSkin skin = new TextLCDSkin()) {
                    Assert.True(board.Backlight);
                    lcd.Display = "0123456789abcdefghijKLMNO";
                    // Rows are 20 characters wide. The 25 characters split into 20 and 5.
                    Assert.Equal(new[] { "0123456789abcdefghij", "KLMNO" }, board.Rows);
                    lcd.Display = "short";
                    // Shorter text clears the second row to an empty string instead of leaving the
                    // earlier "KLMNO".
                    Assert.Equal(new[] { "short", "" }, board.Rows);
                    lcd.Display = new string('x', 45);
                    // 45 characters are cut to 40, which is two rows of 20.
                    Assert.Equal(40, lcd.Display.Length);
                    lcd.CursorBlink = true;
                    Assert.True(board.CursorBlink);

                    skin.TextLCD = lcd;
                    // Setting TextBox.Text in code still fires TextChanged, so the typed text
                    // reaches row 0 without any user input.
                    All<TextBox>(skin).Single().Text = "typed";
                    Assert.Equal("typed", board.Rows[0]);
                    All<CheckBox>(skin).Single().Checked = false;
                    Assert.False(board.Backlight);
                    GroupBox box = All<GroupBox>(skin).Single();
                    // The skin's group box follows attachment. It is disabled on unplug, enabled
                    // again on replug, and disabled when the skin is unbound.
                    Driver.Unplug(board);
                    Assert.False(box.Enabled);
                    Driver.Plug(board);
                    Assert.True(box.Enabled);
                    skin.TextLCD = null;
                    Assert.False(box.Enabled);
                }
            } finally { Driver.Unplug(board); }
        }

        [Fact]
        public void WeightSensorReportsChangesPastTheTriggerInItsUnits() {
            WeightSensorBoard board = new WeightSensorBoard(41);
            Driver.Plug(board);
            try {
                using (WeightSensor sensor = new WeightSensor())
                using (WeightSensorSkin skin = new WeightSensorSkin()) {
                    List<double> seen = new List<double>();
                    sensor.WeightChange += (s, e) => seen.Add(e.Value);
                    skin.WeightSensor = sensor;
                    // This is checked after the skin is bound, so 0.5 is the board's trigger at
                    // that point.
                    Assert.Equal(0.5, board.WeightChangeTrigger);
                    sensor.WeightChangeTrigger = 1;
                    // With the trigger at 1, weighing 2 raises an event. 2.5 is only 0.5 away from
                    // 2, so it raises none, yet Weight still reads 2.5.
                    board.Weigh(2);
                    board.Weigh(2.5);
                    Assert.Equal(new[] { 2.0 }, seen);
                    Assert.Equal(2.5, sensor.Weight);
                    // The label shows the last reported weight, 2, to two decimals. It does not
                    // show the current 2.5.
                    Assert.Equal("2.00", Field<Label>(skin, "weightLabel").Text);
                    Field<CheckBox>(skin, "imperialCheck").Checked = true;
                    Assert.True(sensor.UseImperial);
                    Assert.Equal("lbs", Field<Label>(skin, "unitLabel").Text);
                    // In imperial units 2.5 kg becomes about 2.5 × 2.2046 ≈ 5.51 lbs.
                    Assert.Equal(5.51, Math.Round(sensor.Weight, 2));
                    skin.WeightSensor = null;
                    Assert.False(All<GroupBox>(skin).Single().Enabled);
                }
            } finally { Driver.Unplug(board); }
        }

        [Fact]
        public void InterfaceKitCarriesInputsOutputsAndSensorsBothWays() {
            InterfaceKitBoard board = new InterfaceKitBoard(51);
            Driver.Plug(board);
            try {
                using (InterfaceKit kit = new InterfaceKit())
                using (InterfaceKitSkin skin = new InterfaceKitSkin()) {
                    List<string> seen = new List<string>();
                    kit.InputChange += (s, e) => seen.Add("in " + e.Index + " " + e.State);
                    kit.OutputChange += (s, e) => seen.Add("out " + e.Index + " " + e.State);
                    kit.SensorChange += (s, e) => seen.Add("sensor " + e.Index + " " + e.Value);
                    // The simulated interface kit has eight inputs.
                    Assert.Equal(8, kit.Inputs.Count);
                    kit.Outputs[3].State = true;
                    Assert.True(board.get_OutputState(3));
                    board.SetInput(2, true);
                    Assert.True(kit.Inputs[2].State);
                    kit.Sensors[0].Sensitivity = 20;
                    // With a trigger of 20 the reading of 10 is filtered out and 500 passes, so
                    // the log shows one sensor event.
                    board.SetSensor(0, 10);
                    board.SetSensor(0, 500);
                    Assert.Equal(500, kit.Sensors[0].Value);
                    kit.Sensors[0].NormalizeMinimum = 5;
                    kit.Sensors[0].NormalizeMaximum = 900;
                    // The normalize bounds are written through to the board.
                    Assert.Equal(new[] { 5, 900 }, new[] { board.get_SensorNormalizeMinimum(0), board.get_SensorNormalizeMaximum(0) });
                    // The component raises events for changes from both directions, an output set
                    // on the kit and an input set on the board, in the order they happened.
                    Assert.Equal(new[] { "out 3 True", "in 2 True", "sensor 0 500" }, seen);

                    skin.InterfaceKit = kit;
                    Assert.Equal(20, board.get_SensorChangeTrigger(7));   // the skin's Medium sensitivity
                    // The skin keeps one output checkbox per index in a private array.
                    CheckBox[] outputs = Field<CheckBox[]>(skin, "outputCheckBoxes");
                    board.set_OutputState(5, true);
                    // Outputs sync both ways: a board change checks the box, and checking a box
                    // sets the board output.
                    Assert.True(outputs[5].Checked);
                    outputs[6].Checked = true;
                    Assert.True(board.get_OutputState(6));
                    board.SetInput(1, true);
                    // An active input is painted Coral.
                    Assert.Equal(Color.Coral, Field<Label[]>(skin, "inputLabels")[1].BackColor);
                    board.SetSensor(4, 300);
                    Assert.Equal("300", Field<Label[]>(skin, "sensorLabels")[4].Text);
                    Driver.Unplug(board);
                    // After unplug the kit drops its Outputs list, and the skin's caption reports
                    // that it is not attached.
                    Assert.Null(kit.Outputs);
                    Assert.Contains("Not Attached", All<GroupBox>(skin).First().Text);
                }
            } finally { Driver.Unplug(board); }
        }

        [Fact]
        public void RFIDCountsConsecutiveReadsOfATag() {
            RFIDBoard board = new RFIDBoard(61);
            Driver.Plug(board);
            try {
                using (RFID rfid = new RFID())
                using (RFIDSkin skin = new RFIDSkin()) {
                    List<string> tags = new List<string>();
                    rfid.Tag += (s, e) => tags.Add(e.Tag);
                    skin.RFID = rfid;
                    // Every read raises Tag, repeats included. The skin counts consecutive reads
                    // of the same tag and restarts at 1 when a different tag arrives.
                    board.Read("A");
                    board.Read("A");
                    Assert.Equal("Times Seen:  2", Field<Label>(skin, "lblTimesSeen").Text);
                    board.Read("B");
                    Assert.Equal("Times Seen:  1", Field<Label>(skin, "lblTimesSeen").Text);
                    Assert.EndsWith("B", Field<Label>(skin, "lblTag").Text);
                    Assert.Equal(new[] { "A", "A", "B" }, tags);
                }
            } finally { Driver.Unplug(board); }
        }

        [Fact]
        public void DriverErrorsReachTheComponent() {
            RFIDBoard board = new RFIDBoard(71);
            Driver.Plug(board);
            try {
                using (RFID rfid = new RFID()) {
                    PhidgetErrorEventArgs got = null;
                    rfid.Error += (s, e) => got = e;
                    // A simulated driver failure reaches the component's Error event with its
                    // description and code unchanged.
                    board.Fail("overheated", 7);
                    Assert.Equal("overheated", got.Description);
                    Assert.Equal(7, got.Code);
                }
            } finally { Driver.Unplug(board); }
        }

        [Fact]
        public void SharedServoPublishesAndObeysARemoteServo() {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps this run's dictionary
            // apart from others.
            string url = "tcp://localhost:phidgets-test-" + Guid.NewGuid().ToString("N");
            // These settings are made and disposed before the servo exists, yet the owner value is
            // read back from the dictionary later.
            using (SharedPhidgets shared = new SharedPhidgets()) {
                shared.SharedDictionaryURL = url;
                shared.Owner = "Ann";
                shared.Location = "lab";
            }
            ServoBoard board = new ServoBoard(81);
            Driver.Plug(board);
            try {
                using (Servo servo = new Servo()) {
                    // Sharing publishes the servo under /sharedphidgets/phidgetservo/ followed by
                    // its serial.
                    servo.SharePhidget = true;
                    servo.PositionChange += (s, e) => { };
                    using (SharedDictionary watcher = new SharedDictionary())
                    using (RemoteServo remote = new RemoteServo()) {
                        watcher.Url = url;
                        watcher.Open();
                        Assert.Equal(4, watcher["/sharedphidgets/phidgetservo/81/motorsCount"]);
                        Assert.Equal("Ann", watcher["/sharedphidgets/owner"]);
                        remote.SharedDictionaryURL = url;
                        remote.RemotePhidgetSerial = "81";
                        // Remote commands reach the board asynchronously, so the test polls with
                        // Recorder.Until instead of asserting at once.
                        remote.setPosition(0, 120f);
                        Assert.True(Recorder.Until(() => board.get_MotorPosition(0) == 120f));
                        // After applying a command, the servo publishes the motor's current
                        // position under motor/current/<index>.
                        Assert.True(Recorder.Until(() => watcher.Contains("/sharedphidgets/phidgetservo/81/motor/current/0")
                            && 120f.Equals(watcher["/sharedphidgets/phidgetservo/81/motor/current/0"])));

                        // a command that arrives while the board is unplugged is not applied, and later ones are
                        Recorder seen = new Recorder();
                        // The subscription watches the servo's own private dictionary, which
                        // proves the 90 command did arrive while the board was unplugged.
                        using (Subscription sub = new Subscription()) {
                            sub.Notified += seen.Handler;
                            sub.Pattern = "/sharedphidgets/phidgetservo/81/motor/command/*";
                            sub.Dictionary = Field<SharedDictionary>(servo, "sharedDictionary");
                            Driver.Unplug(board);
                            remote.setPosition(0, 90f);
                            Assert.True(seen.WaitFor(e => 90f.Equals(e.Value)));
                        }
                        // After replug a new command, 60, is applied to the board.
                        Driver.Plug(board);
                        remote.setPosition(0, 60f);
                        Assert.True(Recorder.Until(() => board.get_MotorPosition(0) == 60f));

                        bool closed = false;
                        // Disposing the remote must dispose its private shared dictionary as well.
                        Field<SharedDictionary>(remote, "sharedDictionary").Disposed += (s, e) => closed = true;
                        remote.Dispose();
                        Assert.True(closed);
                    }
                }
            } finally { Driver.Unplug(board); }
        }
    }
}
