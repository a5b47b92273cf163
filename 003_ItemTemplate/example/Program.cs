/*
 * Runs one item in a plain window, as the host bar would. It opens a SharedDictionary on the URL
 * from the command line and registers the user under /users/NAME. When started as master, it also
 * writes the place colour map and the tile entry that names the place and the owner. It then finds
 * and starts the item and docks the item's tile, its transient view and a Separate button in one
 * form. Closing the form stops the item before disposing the dictionary.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MeldaRel.Networking;
using SideItem;

namespace HostExample {
    /// <summary>
    /// Does the host bar's part for the item, no more. Usage: HostExample.exe URL master|slave NAME.
    /// The master shares the tile (it is the tile's owner); a slave started later on the same URL
    /// joins it.
    /// </summary>
    static class Program {
        const string TilePath = "/tiles/hello";
        const string PlacePath = "/places/desk";

        [STAThread]
        static void Main(string[] args) {
            // Fewer than three arguments prints the usage line and exits before anything is
            // opened.
            if (args.Length < 3) {
                Console.WriteLine("usage: HostExample.exe tcp://localhost:name master|slave NAME");
                return;
            }
            // Any second argument other than exactly "master" starts a slave.
            bool master = args[1] == "master";
            string userKey = "/users/" + args[2];

            SharedDictionary sd = new SharedDictionary();
            sd.Url = args[0];
            sd.Open();
            sd[userKey] = args[2];
            if (master) {
                Map colour = new Map();
                colour["red"] = 120;
                colour["green"] = 170;
                colour["blue"] = 220;
                sd[PlacePath + "/colour"] = colour;
                Map tile = new Map();
                tile["place"] = PlacePath;
                tile["owner"] = userKey;
                // The colour and tile entries are written before StartItem, so they are already in
                // the dictionary when the item starts on TilePath.
                sd[TilePath] = tile;
            }

            IItem item = CreateItem();
            item.StartItem(sd, TilePath, master, userKey);

            Form form = new Form();
            form.Text = args[2] + " (" + args[1] + ")";
            form.ClientSize = new Size(320, 300);
            Control tileControl = item.GetTile(0);
            tileControl.Dock = DockStyle.Top;
            tileControl.Height = 60;
            Control transient = item.GetTransientFocus(new Size(320, 200));
            transient.Dock = DockStyle.Fill;
            Button separate = new Button();
            separate.Text = "Separate";
            separate.Dock = DockStyle.Bottom;
            separate.Click += delegate { item.SeparateItem(); };
            // WinForms docks controls in reverse order of adding. The Fill control, added first,
            // is therefore laid out last and takes the space left by the top tile and the bottom
            // button.
            form.Controls.Add(transient);
            form.Controls.Add(tileControl);
            form.Controls.Add(separate);
            form.FormClosed += delegate { item.StopItem(); sd.Dispose(); };
            Application.Run(form);
        }

        /// <summary>The bar creates the item class that carries an ItemName.</summary>
        static IItem CreateItem() {
            // Returns the first type found in the ItemTemplate assembly that both implements IItem
            // and carries ItemNameAttribute, built through its parameterless constructor. If no
            // type qualifies, the throw below is reached.
            foreach (Type t in typeof(ItemTemplate.ItemTemplate).Assembly.GetTypes())
                if (typeof(IItem).IsAssignableFrom(t) && t.IsDefined(typeof(ItemNameAttribute), false))
                    return (IItem)Activator.CreateInstance(t);
            throw new InvalidOperationException("No item found.");
        }
    }
}
