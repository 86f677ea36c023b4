// The rules that the jobs rest on: death phrases and causes, time stamps, save lines, readiness and silence.
using System.IO;
using System.Linq;
using Arauto.Example;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Arauto.Tests
{
    public class RuleTests : PluginTest
    {
        private static readonly Vector3 Home = new Vector3(10, 40, 10);
        private static readonly string[] Causes = { "EnemyHit", "Fall", "Drowning", "Burning", "AshlandsLava", "AshlandsOcean" };
        /// <summary>
        /// Each cause phrase prints its own cause name and then the enemy. An expected text such as
        /// "Fall algo" therefore shows both the cause that was picked and what filled %ENEMY%.
        /// </summary>
        private static readonly string CausePhrases = "[Mortes]\nGenerico = %PLAYER_NAME% se foi.\n" + string.Concat(Causes.Select(c => c + " = " + c + " %ENEMY%\n"));

        [Theory]
        [InlineData("Fall", "", "Ana caiu sobre algo.")]
        [InlineData("EnemyHit", "Troll", "Ana foi pega por Troll.")]
        [InlineData("EnemyHit", " ", "Ana se foi.")]
        [InlineData("Nada", "", "Ana se foi.")]
        [InlineData("Smoke", "", "Ana morreu.")]
        public void DeathTextPicksThePhrasesOfTheCause(string cause, string enemy, string expected)
        {
            // Generico is wrapped in bars and Smoke holds only a bar and spaces. A blank enemy or
            // an unknown cause is expected to fall back to Generico, an empty enemy in Fall to
            // become "algo", and the bare Smoke value to give "Ana morreu." rather than Generico.
            File.WriteAllText(Cfg, "[Mortes]\nFall = %PLAYER_NAME% caiu sobre %ENEMY%.\nEnemyHit = %PLAYER_NAME% foi pega por %ENEMY%.\nGenerico = | %PLAYER_NAME% se foi.| \nSmoke =  | \n");
            // Binds the death phrases straight from the file, without starting a host.
            Deaths.Bind(new ConfigFile(Cfg));
            Assert.Equal(expected, Deaths.Text(cause, "Ana", enemy));
        }

        [Theory]
        [InlineData("drowning", "Drowning ")]
        [InlineData("boiling sea", "AshlandsOcean ")]
        [InlineData("lava", "AshlandsLava ")]
        [InlineData("fire", "Burning ")]
        [InlineData("creature nearby", "EnemyHit Trol")]
        [InlineData("tamed creature nearby", "Ana se foi.")]
        [InlineData("enemy hit with no attacker", "Ana se foi.")]
        public void ServerInfersTheCauseFromWhatItSaw(string scene, string expected)
        {
            var host = Start(CausePhrases);
            var ana = host.Join("Ana", Home);
            host.Frames(1);
            var type = HitData.HitType.Undefined;
            switch (scene)
            {
                case "drowning": case "boiling sea":
                    // Lowering the ground to 10 leaves the default water level of 30 above it, so
                    // Ana at y 20 is under water.
                    host.World.m_groundHeight = 10;
                    host.Objects.GetZDO(ana.m_characterID).SetPosition(new Vector3(10, 20, 10));
                    // The same water in AshLands is expected to count as the boiling sea rather
                    // than drowning.
                    if (scene == "boiling sea") host.World.m_biome = Heightmap.Biome.AshLands;
                    break;
                case "lava": host.World.m_biome = Heightmap.Biome.AshLands; host.World.m_lava = true; break;
                case "fire": type = HitData.HitType.Burning; break;
                case "enemy hit with no attacker": type = HitData.HitType.EnemyHit; break;
                // A troll three units from Ana. A tamed one must not be blamed, so the Generico
                // phrase is expected.
                default: host.Spawn(host.TrollPrefab, new Vector3(13, 40, 10)).Set(ZDOVars.s_tamed, scene.StartsWith("tamed")); break;
            }
            host.Die(ana, ZDOID.None, type);
            host.Frames(2);
            Wait("-# 💀 " + expected);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClientReportWinsOverTheServersGuessInEitherOrder(bool reportFirst)
        {
            var host = Start(CausePhrases);
            var ana = host.Join("Ana", Home);
            host.Frames(1);
            // The client's report and the server's own view of the death arrive in either order.
            // The reported Fall must win, with one death line in all.
            if (!reportFirst) host.Die(ana, ZDOID.None, HitData.HitType.Undefined);
            host.Route(ana, ZDOID.None, Deaths.Rpc, "Fall", "", "Ana");
            if (reportFirst) host.Die(ana, ZDOID.None, HitData.HitType.Undefined);
            host.Frames(3);
            host.Respawn(ana, Home);
            host.Frames(1);
            Wait("-# 💀 Fall algo");
            Assert.Equal(1, Count(Quiet(), "💀"));
        }

        [Theory]
        [InlineData("x", "Oi", @"^-# <t:\d+:t> \| Oi\n")]
        [InlineData("", "## Oi", @"^-# Oi\n")]
        public void StampPutsTheTimeAndOneSmallTextMark(string hora, string text, string expected)
        {
            Start("[Webhook]\nHora = " + hora + "\n[Servidor]\nIniciando = " + text + "\n");
            Assert.Matches(expected, Wait("iniciado"));
        }

        [Fact]
        public void SaveAfterAnotherLineIsAppended()
        {
            var host = Start();
            host.Net.SaveWorld(false);
            host.Join("Ana", Home);
            host.Net.SaveWorld(false);
            host.Frames(1);
            // A line between the two saves is expected to keep both save lines instead of
            // replacing the first.
            Assert.Equal(2, Count(Quiet(), "💾"));
        }

        [Fact]
        public void ReadyComesAfterTheWaitWhenVoxheimNeverAnswers()
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos["com.bogey.voxheim"] = null;
            // With Voxheim listed and a one-minute limit, 55 frames are expected to be too few for
            // the ready line and 65 enough.
            var host = Start("[Servidor]\nEsperaMaximaVoxheimMinutos = 1\n");
            host.Frames(55);
            Assert.DoesNotContain("iniciado", Quiet());
            host.Frames(10);
            Wait("-# Servidor iniciado ✅");
        }

        [Theory]
        [InlineData("switched off")]
        [InlineData("normal chat")]
        [InlineData("no webhook")]
        public void NothingIsSentWhen(string why)
        {
            // Three ways to stay silent: shouts switched off with Grito = false, a normal chat
            // line, or an empty webhook URL. The last must send no request at all.
            var host = Start(why == "switched off" ? "[Ligar]\nGrito = false\n" : "", url: why == "no webhook" ? "" : null);
            var ana = host.Join("Ana", Home);
            host.Chat(ana, why == "normal chat" ? Talker.Type.Normal : Talker.Type.Shout, Home, "oi");
            host.Frames(1);
            Assert.DoesNotContain("oi", Quiet());
            if (why == "no webhook") Assert.Empty(Discord.Calls);
        }
    }
}
