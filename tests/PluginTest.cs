// Each test starts the plug-in as the example host does, with its webhook at a local stand-in Discord.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Arauto.Example;
using BepInEx;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Arauto.Tests
{
    public abstract class PluginTest : IDisposable
    {
        protected readonly Discord Discord = new Discord();
        protected readonly string Cfg;

        protected PluginTest()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "arauto-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            Cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            // One process plays many server starts: the previous plug-in's patches, listeners and
            // the server hooks' shutdown and day state go, as they would with the old process.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            BepInEx.Logging.Logger.Listeners.Clear();
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            var server = typeof(Plugin).Assembly.GetType("Arauto.Server");
            server.GetField("_stopping", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            server.GetField("_day", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
        }

        /// <summary>Starts a server (with -batchmode) or a client, its config file holding the webhook URL, no time stamp and these lines.</summary>
        protected Host Start(string config = "", bool dedicated = true, string url = null)
        {
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, dedicated ? new[] { "server", "-batchmode" } : new[] { "client" });
            File.WriteAllText(Cfg, "[Webhook]\nURL = " + (url ?? Discord.Url) + "\nHora = \n" + config);
            return new Host(dedicated);
        }

        /// <summary>All messages in the channel, once one holds that text (or after 5 s).</summary>
        protected string Wait(string text)
        {
            for (int i = 0; i < 100 && !Channel.Contains(text); i++) Thread.Sleep(50);
            Assert.True(Channel.Contains(text), Channel);
            return Channel;
        }

        /// <summary>All messages in the channel, once nothing more arrives.</summary>
        protected string Quiet() { Discord.WaitQuiet(); return Channel; }

        protected string Channel => string.Join("\n", Discord.Messages);
        protected static int Count(string text, string part) => text.Split('\n').Count(l => l.Contains(part));

        public void Dispose() { Discord.Dispose(); }
    }
}
