// One short test a job of the plug-in, run as the server's loader runs it.
using System;
using System.IO;
using System.Linq;
using Arauto.Example;
using UnityEngine;
using Xunit;

namespace Arauto.Tests
{
    public class JobTests : PluginTest
    {
        /// <summary>
        /// Dry ground for players. y 40 is the flat world's default ground height, above the
        /// default water level of 30, and (10, 10) falls in zone (0, 0) since floor((10 + 32) / 64)
        /// is 0. Its x and z are the "10, 10" the raid test expects.
        /// </summary>
        private static readonly Vector3 Home = new Vector3(10, 40, 10);

        [Fact]
        public void StartAnnouncesStartingInANewMessage()
        {
            Start();
            Wait("-# Servidor iniciando... ⏳");
            // The first request creates the message with POST. The later lines of the same message
            // are expected as PATCH edits, as the 2000-character test spells out.
            Assert.Equal("POST", Discord.Calls[0].Method);
            Assert.Equal("-# Servidor iniciando... ⏳", Discord.Calls[0].Content);
        }

        [Fact]
        public void ReadyWaitsForTheTerrainLineWhenVoxheimIsLoaded()
        {
            // Listing the Voxheim GUID, even with a null info, is expected to hold back the ready
            // line until the engine log shows the terrain line.
            BepInEx.Bootstrap.Chainloader.PluginInfos["com.bogey.voxheim"] = null;
            var host = Start();
            host.Frames(4);
            Assert.DoesNotContain("iniciado", Quiet());
            Debug.Log("[Voxheim] terrain authority is ready");
            Wait("-# Servidor iniciando... ⏳\n-# Servidor iniciado ✅");
        }

        [Fact]
        public void JoinWelcomesOnlyNewPlayersAndRemembersThem()
        {
            // Bruno is already in the players file, so only Ana is expected to get the first-time
            // welcome. The file must then hold an "entrou:" line for each of them.
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".jogadores.txt"), "entrou: Bruno\n");
            var host = Start();
            host.Join("Ana", Home);
            host.Join("Bruno", Home);
            var text = Wait("-# 👋 Bruno CHEGOU!");
            Assert.Contains("-# 👋 Ana CHEGOU!\n-# Boas vindas a Ana, entrando no servidor pela primeira vez!!", text);
            Assert.DoesNotContain("Boas vindas a Bruno", Quiet());
            var saved = File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".jogadores.txt"));
            Assert.Contains("entrou: Ana", saved);
            Assert.Contains("entrou: Bruno", saved);
        }

        [Fact]
        public void LeaveIsAnnounced()
        {
            var host = Start();
            var ana = host.Join("Ana", Home);
            host.Net.Disconnect(ana);
            Wait("-# 💤 Ana PARTIU!");
        }

        [Fact]
        public void ClientReportedDeathUsesTheCausePhraseThenTheFirstDeath()
        {
            var host = Start("[Mortes]\nEnemyHit = %PLAYER_NAME% caiu diante de %ENEMY%.\n");
            var ana = host.Join("Ana", Home);
            host.Frames(2);
            // The client's report of its own death, sent from Ana's peer with cause, enemy and
            // player name in that order. It is expected to use the EnemyHit phrase and then add
            // the first-death line.
            host.Route(ana, ZDOID.None, Deaths.Rpc, "EnemyHit", "Troll", "Ana");
            Wait("-# 💀 Ana caiu diante de Troll.\n-# Ana morreu pela primeira vez.");
        }

        [Fact]
        public void ServerInfersAFallOnceWhenTheClientSaysNothing()
        {
            var host = Start("[Mortes]\nFall = %PLAYER_NAME% caiu.\nGenerico = %PLAYER_NAME% morreu.\n");
            // Bruno is first seen 80 units up. He is then put down at ground height 40 and dies
            // with an Undefined hit, and the server is expected to read this as a fall.
            var bruno = host.Join("Bruno", new Vector3(0, 80, 0));
            host.Frames(1);
            host.Objects.GetZDO(bruno.m_characterID).SetPosition(Home);
            host.Die(bruno, ZDOID.None, HitData.HitType.Undefined);
            host.Frames(2);
            // Respawning after the death frames must not bring a second death line, which the
            // single 💀 count checks.
            host.Respawn(bruno, Home);
            host.Frames(1);
            Wait("-# 💀 Bruno caiu.");
            Assert.Equal(1, Count(Quiet(), "💀"));
        }

        [Fact]
        public void ShoutIsSentOnceAndPingsNobody()
        {
            var host = Start();
            var ana = host.Join("Ana", Home);
            host.Chat(ana, Talker.Type.Shout, Home, "olá @everyone");
            Assert.Equal(1, Count(Wait("-# 📢 Ana: **olá @everyone**."), "📢"));
            // @everyone stays in the text, but every request body must carry allowed_mentions with
            // an empty parse list, which tells Discord to resolve no mentions at all.
            Assert.All(Discord.Calls, c => Assert.Contains("\"allowed_mentions\":{\"parse\":[]}", c.Body));
        }

        [Fact]
        public void MapPingCarriesItsPosition()
        {
            var host = Start();
            var ana = host.Join("Ana", Home);
            host.Chat(ana, Talker.Type.Ping, new Vector3(512.4f, 0, -230.6f), "");
            // The ping is printed as x and z rounded to whole numbers: 512.4 gives 512 and -230.6
            // gives -231. The height is dropped.
            Wait("-# 📌 Ana marcou um local no mapa.\n-# 📍 512, -231");
        }

        [Fact]
        public void RaidStartPauseResumeAndStopAreAnnouncedWithPosition()
        {
            var host = Start();
            var ana = host.Join("Ana", Home);
            host.Frames(2);
            // The raid starts at Home with Ana near it. Moving her to (900, 40, 900), about 1259
            // units away and past the default range of 96, is expected to give the paused line.
            // Bringing her back gives the start line again, and null ends the event.
            host.Events.SetRandomEvent(new RandomEvent { m_name = "army", m_startMessage = "$event_army_start", m_endMessage = "$event_army_end" }, Home);
            host.Frames(2);
            host.Objects.GetZDO(ana.m_characterID).SetPosition(new Vector3(900, 40, 900));
            host.Frames(2);
            host.Objects.GetZDO(ana.m_characterID).SetPosition(Home);
            host.Frames(2);
            host.Events.SetRandomEvent(null, Home);
            Wait("-# **Evento**: The ground is shaking\n-# 📍 10, 10\n" +
                 "-# **Evento**: The ground rests — for now! (Currently paused due to no players in the event area.)\n-# 📍 10, 10\n" +
                 "-# **Evento**: The ground is shaking\n-# 📍 10, 10\n" +
                 "-# **Evento**: The ground rests\n-# 📍 10, 10");
        }

        [Fact]
        public void SaveRightAfterASaveReplacesItsLine()
        {
            var host = Start();
            host.Net.SaveWorld(false);
            Wait("💾");
            // A second save right after the first is expected to rewrite the same line. The
            // channel still shows one 💾 line, but two requests carried content ending in it.
            host.Net.SaveWorld(false);
            Assert.Equal(1, Count(Quiet(), "💾"));
            Assert.Equal(2, Discord.Calls.Count(c => c.Content.EndsWith("-# 💾 Jogo salvo")));
        }

        [Fact]
        public void NewDayIsAnnouncedWithItsNumber()
        {
            var host = Start();
            // GetDay is Time.time divided by the day length. A length five seconds past the
            // current clock keeps day 0 for now, and once the clock passes it the day becomes 1.
            // The two Frames calls let the plug-in see both days.
            host.Env.m_dayLengthSec = Time.time + 5;
            host.Frames(3);
            host.Frames(5);
            Wait("-# 🌅 1");
        }

        [Fact]
        public void ShutdownIsSentBeforeTheServerGoes()
        {
            var host = Start();
            Wait("iniciado");
            host.Net.Shutdown();
            // Both stopping lines must end the channel, and no save line may appear while the
            // server stops.
            host.Net.OnDestroy();
            var text = Channel;
            Assert.EndsWith("-# Servidor está parando... 🤚\n-# Servidor está parado 🔴", text);
            Assert.DoesNotContain("💾", text);
            // The same process then hosts another world, whose saves are announced, and then joins one as a client.
            new ZNet(true).SaveWorld(false);
            new ZNet(false).OnDestroy();
            Assert.Equal(1, Count(Wait("💾"), "parado"));
        }

        [Fact]
        public void ConfigMigratesOldDefaultsAndWritesMissingKeysBack()
        {
            // The start line carries the "##" heading form and is expected to be rewritten to
            // plain text. The Entrada phrase with "###" is expected to stay as written. Keys
            // missing from the file, such as the [Ligar] section and EsperaMaximaVoxheimMinutos,
            // are expected to be written back with their defaults.
            Start("[Servidor]\nIniciando = ## Servidor iniciando... ⏳\n[Jogadores]\nEntrada = ### Chegou %PLAYER_NAME%\n");
            Wait("-# Servidor iniciando... ⏳");
            var file = File.ReadAllText(Cfg);
            Assert.Contains("Iniciando = Servidor iniciando... ⏳", file);
            Assert.Contains("Entrada = ### Chegou %PLAYER_NAME%", file);
            Assert.Contains("[Ligar]", file);
            Assert.Contains("EsperaMaximaVoxheimMinutos = 20", file);
        }

        [Fact]
        public void ConfigEditAppliesWithoutRestartAndANewNameStartsANewMessage()
        {
            var host = Start();
            host.Frames(3);
            // The file is edited while the server runs: Nome gets a value and the leave phrase
            // changes. After some frames both take effect without a restart, and the new name is
            // expected to open message 2, posted under that username.
            File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace("Nome = ", "Nome = Arauto").Replace("PARTIU!", "foi embora."));
            host.Frames(5);
            host.Net.Disconnect(host.Join("Ana", Home));
            Wait("-# 💤 Ana foi embora.");
            var post = Discord.Calls.Last(c => c.Method == "POST");
            Assert.Equal("2", post.Id);
            Assert.Equal("Arauto", post.Username);
        }

        [Theory]
        [InlineData("Portuguese_Brazilian", "Trol")]
        [InlineData("", "Troll")]
        [InlineData("English", "Troll")]
        [InlineData("Klingon", "Troll")]
        public void CreatureNamesComeInTheChosenLanguageOrTheServers(string language, string name)
        {
            // IdiomaDosNomes picks the table for creature names. Portuguese_Brazilian gives Trol,
            // while an empty, English or unknown language name gives Troll.
            var host = Start("[Mortes]\nEnemyHit = %PLAYER_NAME% foi morto por %ENEMY%.\nIdiomaDosNomes = " + language + "\n");
            var ana = host.Join("Ana", Home);
            host.Die(ana, host.Spawn(host.TrollPrefab, Home).m_uid, HitData.HitType.EnemyHit);
            host.Frames(2);
            Wait("-# 💀 Ana foi morto por " + name + ".");
        }

        [Fact]
        public void LinesStartWithTheTimeInTheChosenFormat()
        {
            Start("[Webhook]\nHora = R\n");
            // Hora = R makes each line start with Discord's relative time tag <t:seconds:R>,
            // followed by a bar.
            Assert.Matches(@"^-# <t:\d+:R> \| Servidor iniciando", Wait("Servidor iniciando"));
        }

        [Fact]
        public void ClientReportsItsDeathOverTheRpcAndPostsNothing()
        {
            // On a client, with no -batchmode, the local player's death is expected to go to the
            // server by Deaths.Rpc, which the handler here captures. Creating the troll Character
            // adds it to s_characters, so GetAttacker finds it by m_zdoid. The 500 damage takes
            // health below zero and calls OnDeath. Its $enemy_troll name must arrive as Troll, and
            // nothing may reach Discord.
            var host = Start(dedicated: false);
            string report = null;
            host.Rpc.Register<string, string, string>(Deaths.Rpc, (sender, cause, enemy, name) => report = cause + "/" + enemy + "/" + name);
            var troll = new Character { m_name = "$enemy_troll", m_zdoid = host.Spawn(host.TrollPrefab, Home).m_uid };
            var me = Player.m_localPlayer = new Player { m_playerName = "Ana" };
            me.ApplyDamage(new HitData { m_damage = 500, m_hitType = HitData.HitType.EnemyHit, m_attacker = troll.m_zdoid });
            host.Frames(3);
            Assert.Equal("EnemyHit/Troll/Ana", report);
            Assert.Empty(Quiet());
        }

        [Fact]
        public void SampleNoticesGoOutAtReadyWithArautoTeste()
        {
            // ARAUTO_TESTE is expected to make the plug-in post sample join, day and leave lines
            // once ready. It is cleared in finally so later tests in the same process start
            // without it.
            Environment.SetEnvironmentVariable("ARAUTO_TESTE", "1");
            try
            {
                Start();
                var text = Wait("-# 💤 Teste PARTIU!");
                Assert.Contains("-# 👋 Teste CHEGOU!", text);
                Assert.Contains("-# 🌅 123", text);
            }
            finally { Environment.SetEnvironmentVariable("ARAUTO_TESTE", null); }
        }

        [Fact]
        public void LinesAppendToOneMessageUntil2000Characters()
        {
            // Each join line is over 600 characters and first-join welcomes are off. Message 1
            // takes four edits, and D's line would pass Discord's 2000-character limit, so it is
            // expected to open message 2.
            var host = Start("[Ligar]\nPrimeiraEntrada = false\n[Jogadores]\nEntrada = %PLAYER_NAME% " + new string('x', 600) + "\n");
            foreach (var name in new[] { "A", "B", "C", "D" }) host.Join(name, Home);
            Wait("-# D xxx");
            Assert.Equal(new[] { "POST 1", "PATCH 1", "PATCH 1", "PATCH 1", "PATCH 1", "POST 2" }, Discord.Calls.Select(c => c.Method + " " + c.Id));
            Assert.All(Discord.Messages, m => Assert.True(m.Length <= 2000));
        }
    }
}
