// Stand-in for the host bar program's item interface: the host program can't be had, so these
// are only the members that 003 ItemTemplate uses.
using System;
using System.Drawing;
using System.Windows.Forms;
using MeldaRel.Networking;

namespace SideItem {
    public delegate void ChangeEventHandler(object sender, EventArgs e);

    /// <summary>The name the bar shows for an item class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ItemNameAttribute : Attribute {
        private readonly string name;
        public ItemNameAttribute(string name) { this.name = name; }
        public string Name { get { return name; } }
    }

    /// <summary>An item that the bar loads, starts and shows.</summary>
    public interface IItem {
        void StartItem(SharedDictionary sd, string path, bool master, string currentUserKey);
        Control GetTile(int focus);
        Control GetTransientFocus(Size size);
        void SeparateItem();
        void StopItem();
        event ChangeEventHandler ItemChanged;
    }
}
