/*
 * Feeds each chat message to the four products in turn and runs the settings page, which talks to
 * the code in JSON. ShowWindow loads the embedded page and routes its messages into OnPageMessage.
 * That method saves one product's config or posts a cast; after a load or save, it sends all four
 * configs and Sentinel's recent log back to the page.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Loadout.Products;
using Loadout.Ui;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Loadout
{
    /// <summary>The class that the host calls with each chat message.</summary>
    public static class Entry
    {
        /// <summary>
        /// Nothing here reads a result, so each product sees every message whatever an earlier one
        /// did, unless one throws.
        /// </summary>
        public static void OnChat(Cph cph, ChatMsg m)
        {
            Sentinel.OnChat(cph, m);
            Hotkeys.OnChat(cph, m);
            Arcade.OnChat(cph, m);
            AutoCast.OnChat(cph, m);
        }

        /// <summary>Opens the settings window on a thread of its own, so the host's thread goes on.</summary>
        public static void ShowWindow(Cph cph)
        {
            string html;
            using (var r = new StreamReader(typeof(Entry).Assembly.GetManifestResourceStream("Loadout.Ui.loadout.html"))) html = r.ReadToEnd();
            var t = new Thread(() => Application.Run(new LoadoutWindow("Loadout", html, (msg, w) =>
            {
                // A malformed message, or a save without a config, throws inside OnPageMessage; it
                // is logged here rather than left to escape the window's callback.
                try { OnPageMessage(cph, msg, w); } catch (Exception ex) { cph.LogError("[Loadout] page message failed: " + ex.Message); }
            })));
            // Windows Forms needs a single-threaded apartment; the background flag lets the
            // process end while the window is still open.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>Answers the page: load and save post the state back, postNow posts a cast.</summary>
        public static void OnPageMessage(Cph cph, string msg, LoadoutWindow w)
        {
            var m = JObject.Parse(msg);
            switch ((string)m["type"])
            {
                case "load": break;
                case "save":
                    var c = m["config"];
                    switch ((string)m["product"])
                    {
                        case "sentinel": Sentinel.Apply(c.ToObject<SentinelConfig>()); break;
                        case "arcade": Arcade.ApplyConfig(c.ToObject<ArcadeConfig>()); break;
                        case "autocast": AutoCast.Apply(c.ToObject<AutoCastConfig>()); break;
                        case "hotkeys": Hotkeys.Apply(c.ToObject<HotkeysConfig>()); break;
                    }
                    break;
                // Returning here skips the state post, which only load and save get.
                case "postNow": AutoCast.PostNow(cph, (string)m["id"]); return;
                default: return;
            }
            w.Post(JsonConvert.SerializeObject(new { sentinel = Sentinel.Config, arcade = Arcade.Config, autocast = AutoCast.Config, hotkeys = Hotkeys.Config, log = Sentinel.RecentLog() }));
        }
    }
}
