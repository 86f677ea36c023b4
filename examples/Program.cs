/*
 * Example host: runs the plug-in as a dedicated server's BepInEx would (start it with -batchmode)
 * over the stand-ins in stubs/, with its webhook pointed at a local stand-in Discord, and drives
 * the stand-in game through every job, printing each webhook call that arrives.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Arauto.Example
{
    public static class Program
    {
        public static void Main()
        {
            using (var discord = new Discord())
            {
                // Prints only the part each call added or replaced (Call.Added), not the whole
                // message.
                discord.Received += c => Console.WriteLine(c.Method + " message " + c.Id + ": " + c.Added.Replace("\n", "\n    "));
                // A separate folder for each process keeps runs apart. It has to be set before
                // Host creates the plug-in, because the plug-in's base constructor opens GUID.cfg
                // in this folder.
                Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "arauto-example-" + Environment.ProcessId);
                Directory.CreateDirectory(Paths.ConfigPath);
                var cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
                // Only the webhook URL and name are written here. Any other key the plug-in binds
                // gets its default value and is added to this file when it is bound.
                File.WriteAllText(cfg, "[Webhook]\nURL = " + discord.Url + "\nNome = Arauto\n");
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".jogadores.txt"), "entrou: Bruno\n");

                // Waiting for a quiet webhook before each heading lets the previous step's calls
                // print first, so each block of output sits under its own heading.
                discord.WaitQuiet();
                Console.WriteLine("== servidor abre");
                var host = new Host(server: true);
                // With a 30-second day, the later Frames(30) runs 300 frames of 0.1 s, which is 30
                // s of game time, so a new day begins within the run.
                host.Env.m_dayLengthSec = 30;
                host.Frames(3);

                discord.WaitQuiet();
                Console.WriteLine("== Ana (primeira vez) e Bruno entram");
                var ana = host.Join("Ana", new Vector3(10, 40, 10));
                var bruno = host.Join("Bruno", new Vector3(12, 80, 10));
                host.Frames(2);

                discord.WaitQuiet();
                Console.WriteLine("== um troll mata Ana; o cliente dela avisa a causa");
                var troll = host.Spawn(host.TrollPrefab, new Vector3(14, 40, 10));
                host.Die(ana, troll.m_uid, HitData.HitType.EnemyHit);
                // The client's own report of the cause, as three strings. This sits beside Die's
                // RPC_Damage (from the troll) and OnDeath.
                host.Route(ana, ZDOID.None, Deaths.Rpc, "EnemyHit", "Troll", "Ana");
                host.Frames(2);
                host.Respawn(ana, new Vector3(0, 40, 0));

                discord.WaitQuiet();
                Console.WriteLine("== Bruno cai de 80 a 40, sem aviso do cliente: o servidor deduz");
                // Bruno's character is moved from y 80 to y 40 before a death with no attacker and
                // an Undefined hit type. Die then sends only OnDeath, so the 40-unit drop is the
                // only clue the server has.
                host.Objects.GetZDO(bruno.m_characterID).SetPosition(new Vector3(12, 40, 10));
                host.Die(bruno, ZDOID.None, HitData.HitType.Undefined);
                host.Frames(2);
                host.Respawn(bruno, new Vector3(0, 40, 0));

                discord.WaitQuiet();
                Console.WriteLine("== grito e marcação no mapa");
                host.Chat(ana, Talker.Type.Shout, new Vector3(0, 40, 0), "olá @everyone e @here");
                host.Chat(bruno, Talker.Type.Ping, new Vector3(512.4f, 0, -230.6f), "");
                host.Frames(1);

                discord.WaitQuiet();
                Console.WriteLine("== ataque: começa, pausa (todos longe), retoma, acaba");
                host.Events.SetRandomEvent(new RandomEvent { m_name = "army", m_startMessage = "$event_army_start", m_endMessage = "$event_army_end" }, new Vector3(20, 40, 20));
                host.Frames(2);
                // Both characters go to (900, 40, 900), far from the event at (20, 40, 20). Moving
                // Ana back two steps later brings a player near it again.
                foreach (var p in new[] { ana, bruno }) host.Objects.GetZDO(p.m_characterID).SetPosition(new Vector3(900, 40, 900));
                host.Frames(2);
                host.Objects.GetZDO(ana.m_characterID).SetPosition(new Vector3(20, 40, 20));
                host.Frames(2);
                host.Events.SetRandomEvent(null, new Vector3());

                discord.WaitQuiet();
                Console.WriteLine("== dois salvamentos seguidos, e um novo dia");
                // Two saves one frame apart. The webhook replaces a save line that comes right
                // after another save line instead of appending a second one.
                host.Net.SaveWorld(false);
                host.Frames(1);
                host.Net.SaveWorld(false);
                host.Frames(30);

                discord.WaitQuiet();
                Console.WriteLine("== edição do config: novo texto de saída, grito desligado");
                // A text replace leaves the file unchanged if "PARTIU!" or "Grito = True" is not
                // written exactly like that. The five seconds of frames that follow run before the
                // shout that should now be ignored.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("PARTIU!", "foi embora.").Replace("Grito = True", "Grito = False"));
                host.Frames(5);
                host.Chat(ana, Talker.Type.Shout, new Vector3(0, 40, 0), "ninguém vai ler isto");
                host.Net.Disconnect(bruno);
                host.Frames(1);

                discord.WaitQuiet();
                Console.WriteLine("== desligamento");
                host.Net.Shutdown();
                host.Net.OnDestroy();
                Thread.Sleep(300);
            }
        }
    }
}
