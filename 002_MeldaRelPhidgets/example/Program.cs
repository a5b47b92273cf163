/*
 * Plugs five boards into the simulated driver, gives each of the five skins a new component of the
 * matching kind, lays the skins out in a scrolling panel that fills a window, and runs the
 * window's message loop until it closes.
 */
using System;
using System.Windows.Forms;
using MeldaRel.Phidgets;
using MeldaRel.Phidgets.UI;
using Phidget21COM;

namespace PhidgetsExample {
    /// <summary>
    /// A window with the five skins, each bound to a component that attaches to a simulated board.
    /// </summary>
    static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs the message
        /// loop.
        /// </summary>
        [STAThread]
        static void Main() {
            PhidgetManager driver = PhidgetManager.Simulated;
            driver.Plug(new ServoBoard(1001));
            driver.Plug(new TextLCDBoard(1002));
            driver.Plug(new WeightSensorBoard(1003));
            driver.Plug(new InterfaceKitBoard(1004));
            driver.Plug(new RFIDBoard(1005));

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Fill;
            // AutoScroll keeps every skin reachable when they overflow the 1140 by 780 client
            // area.
            panel.AutoScroll = true;
            ServoSkin servo = new ServoSkin();
            // Each component is new; PhidgetComponent's constructor adds it to the shared list and
            // binds it to a free board of its kind, if the manager lists one.
            servo.Servo = new Servo();
            TextLCDSkin lcd = new TextLCDSkin();
            lcd.TextLCD = new TextLCD();
            WeightSensorSkin weight = new WeightSensorSkin();
            weight.WeightSensor = new WeightSensor();
            InterfaceKitSkin kit = new InterfaceKitSkin();
            kit.InterfaceKit = new InterfaceKit();
            RFIDSkin rfid = new RFIDSkin();
            rfid.RFID = new RFID();
            panel.Controls.AddRange(new Control[] { servo, lcd, weight, kit, rfid });

            Form form = new Form();
            form.Text = "MeldaRel.Phidgets";
            form.ClientSize = new System.Drawing.Size(1140, 780);
            form.Controls.Add(panel);
            Application.Run(form);
        }
    }
}
