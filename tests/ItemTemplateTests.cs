/*
 * Exercises the item only through the members the bar uses, on real SharedDictionary instances.
 * Host writes the user, colour and tile entries the bar would provide, and Start starts an item as
 * Ann (master) or Bo (slave). The other helpers read the tile's first child text, find a
 * transient's ListBox, or click its single Button. The tests cover tile text before and after a
 * message, the tile and transient classes each role gets, and messages crossing two dictionaries
 * joined over TCP. They also cover separate windows and what StopItem ends.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MeldaRel.Networking;
using ItemTemplate;
using Xunit;
using Item = ItemTemplate.ItemTemplate;

namespace MeldaRel.Tests {
    public class ItemTemplateTests {
        private const string TilePath = "/tiles/hello";

        /// <summary>Writes what the host bar provides: users, the tile entry and the place's colour.</summary>
        private static void Host(SharedDictionary sd) {
            sd["/users/ann"] = "Ann";
            sd["/users/bo"] = "Bo";
            Map colour = new Map();
            colour["red"] = 10;
            colour["green"] = 20;
            colour["blue"] = 30;
            sd["/places/desk/colour"] = colour;
            Map tile = new Map();
            tile["place"] = "/places/desk";
            tile["owner"] = "/users/ann";
            sd[TilePath] = tile;
        }

        private static Item Start(SharedDictionary sd, bool master) {
            Item item = new Item();
            item.StartItem(sd, TilePath, master, master ? "/users/ann" : "/users/bo");
            return item;
        }

        /// <summary>
        /// Assumes the tile's text sits in its first child control.
        /// </summary>
        private static string TileText(Item item) { return item.GetTile(0).Controls[0].Text; }

        private static ListBox List(Control transient) { return transient.Controls.OfType<ListBox>().Single(); }

        /// <summary>
        /// Single throws unless the transient holds exactly one Button, so this only suits a
        /// transient that has the Say button.
        /// </summary>
        private static void Say(Control slaveTransient) { slaveTransient.Controls.OfType<Button>().Single().PerformClick(); }

        [Fact]
        public void TileShowsTheLastMessageOrNobody() {
            using (SharedDictionary sd = new SharedDictionary()) {
                Host(sd);
                Item master = Start(sd, true);
                Assert.Equal("nobody says \"hello\"", TileText(master));
                // The base colour is built from the place's colour map written by Host: 10, 20,
                // 30.
                Assert.Equal(Color.FromArgb(10, 20, 30), master.Colour.BaseColour);
                Map m = new Map();
                m["sender"] = "Cy";
                m["message"] = "hi";
                // Writing "#-0" appends to the messages vector. A master started afterwards shows
                // the last message's sender and text instead of "nobody".
                sd[TilePath + "/messages#-0"] = m;
                Assert.Equal("Cy says \"hi\"", TileText(Start(sd, true)));
            }
        }

        [Fact]
        public void RolesGetTheirOwnTilesAndTransients() {
            using (SharedDictionary sd = new SharedDictionary()) {
                Host(sd);
                Item master = Start(sd, true), slave = Start(sd, false);
                Assert.Equal(typeof(Tile), master.GetTile(0).GetType());
                Assert.IsType<SlaveTile>(slave.GetTile(0));
                Assert.IsType<MasterTransient>(master.GetTransientFocus(new Size(100, 100)));
                Control t = slave.GetTransientFocus(new Size(100, 80));
                Assert.IsType<SlaveTransient>(t);
                // The slave transient takes exactly the size it was asked for.
                Assert.Equal(new Size(100, 80), t.Size);
                // The button text names Ann, the user that the tile's owner key points to.
                Assert.Equal("Say \"Hello Ann!\"", t.Controls.OfType<Button>().Single().Text);
            }
        }

        [Fact]
        public void SlaveSaysHelloToEveryTileAndTransientAcrossProcesses() {
            // A fresh Guid in the URL keeps this test from joining another test's listener.
            string url = "tcp://localhost:item-test-" + Guid.NewGuid().ToString("N");
            using (SharedDictionary a = new SharedDictionary())
            using (SharedDictionary b = new SharedDictionary()) {
                a.Url = b.Url = url;
                a.Open();
                Host(a);
                // Host writes only to a. b opens afterwards and gets those entries by joining.
                b.Open();
                Item master = Start(a, true), slave = Start(b, false);
                Control masterView = master.GetTransientFocus(new Size(100, 100));
                Control first = slave.GetTransientFocus(new Size(100, 100));
                Control second = slave.GetTransientFocus(new Size(100, 100));
                // One slave transient is disposed before the message is sent, and the surviving
                // one must still receive it.
                second.Dispose();
                Say(first);
                string said = "Bo says \"Hello Ann!\"";
                // Polled because the message reaches the other process's dictionary asynchronously
                // over TCP.
                Assert.True(Recorder.Until(() => TileText(master) == said && TileText(slave) == said));
                Assert.True(Recorder.Until(() => List(masterView).Items.Count == 1 && List(first).Items.Count == 1));
                Assert.Equal(said, List(masterView).Items[0]);
                // A transient created after the message arrived already lists it.
                Assert.Equal(said, List(slave.GetTransientFocus(new Size(100, 100))).Items[0]);
            }
        }

        [Fact]
        public void SeparateWindowsFollowTheRole() {
            using (SharedDictionary sd = new SharedDictionary()) {
                Host(sd);
                Start(sd, true).SeparateItem();
                Start(sd, false).SeparateItem();
                // The separate windows are found among all open forms, one of each role's class.
                Form[] open = Application.OpenForms.Cast<Form>().ToArray();
                Form m = open.OfType<MasterSeparate>().Single(), s = open.OfType<SlaveSeparate>().Single();
                Assert.IsType<MasterTransient>(m.Controls[0]);
                Assert.IsType<SlaveTransient>(s.Controls[0]);
                Say(s.Controls[0]);
                Assert.True(Recorder.Until(() => List(m.Controls[0]).Items.Count == 1));
                // Closing both forms keeps them from staying open in Application.OpenForms for
                // later tests.
                m.Close();
                s.Close();
            }
        }

        [Fact]
        public void StopItemEndsTheUpdates() {
            using (SharedDictionary sd = new SharedDictionary()) {
                Host(sd);
                Item master = Start(sd, true), slave = Start(sd, false);
                master.StopItem();
                // SendMessage is called directly instead of clicking the Say button.
                slave.SendMessage();
                Assert.True(Recorder.Until(() => TileText(slave) == "Bo says \"Hello Ann!\""));
                // After StopItem, the master's tile keeps its initial text, while the
                // still-running slave shows the message.
                Assert.Equal("nobody says \"hello\"", TileText(master));
            }
        }
    }
}
