/*
 * Translates creature-name tokens for server-made announcements into a configured language,
 * falling back to the server's own localization. Localize always computes the server text first
 * and returns it whenever Table yields nothing or the translation looks unresolved. Table builds a
 * second Localization on first use by cloning the game's instance through reflection, emptying its
 * per-language caches and loading the wanted language. The result or the failure is cached against
 * the language name, so a changed setting causes exactly one new attempt.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;

namespace Arauto
{
    internal static class Names
    {
        private static ConfigEntry<string> _language;   // idioma dos nomes nos anúncios; vazio = o do servidor
        private static Localization _table;             // tabela do idioma pedido; carregada uma vez, no primeiro pedido
        private static string _tableLanguage;           // nome do idioma de _table
        private static bool _failed;                    // a tabela desse nome falhou; vale o do servidor

        internal static void Bind(ConfigFile cfg)
        {
            _language = cfg.Bind("Mortes", "IdiomaDosNomes", "Portuguese_Brazilian",
                "Idioma dos nomes de criaturas nos anúncios feitos pelo servidor (nome do idioma no jogo: Portuguese_Brazilian, English, Spanish, German, French...). Usa a tradução do jogo ou do mod da criatura; sem tradução nesse idioma, vale o nome do servidor (inglês). Vazio = idioma do servidor. Quem tem o Arauto no cliente manda o nome já no idioma do próprio jogo.\n" +
                "Language of creature names in the server's announcements (the game's language name: Portuguese_Brazilian, English, Spanish, German, French...). Uses the game's or the creature mod's translation; with no translation in that language, the server's name (English) is used. Empty = the server's language. Players with Arauto on the client send the name already in their own game's language.");
        }

        /// <summary>
        /// Returns "" for an empty token; otherwise it returns the configured-language text, or the
        /// server's text when no separate table exists or lookup fails.
        /// </summary>
        internal static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            string serverText = ServerText(token);
            var table = Table();
            if (table == null) return serverText;
            try
            {
                string local = table.Localize(token);
                // A blank result, or one that still contains '$', is treated as untranslated and
                // replaced by the server's text.
                if (string.IsNullOrWhiteSpace(local) || local.IndexOf('$') >= 0) return serverText;
                return local;
            }
            catch { return serverText; }
        }

        // nome no idioma do servidor; sem tradução disponível, o próprio token
        private static string ServerText(string token)
        {
            // Without a game Localization, the token is returned unchanged.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        // é preciso um Localization no formato do idioma; um clone do atual guarda tranqueiras de execução desse idioma que o SetupLanguage não desfaz, então esses campos voltam vazios
        private static Localization Table()
        {
            // The name is trimmed; empty means the server language, and no table is built.
            string want = (_language?.Value ?? "").Trim();
            if (want.Length == 0 || Localization.instance == null) return null;
            if (_table != null && want == _tableLanguage) return _table;
            // A language name that already failed is not retried until the setting changes to
            // another name.
            if (_failed && want == _tableLanguage) return null;
            _tableLanguage = want;
            _table = null;
            // Set as failed before the attempt, so an exception or a rejected language leaves this
            // name marked failed.
            _failed = true;
            try
            {
                // The server's own language needs no separate table; the method returns null
                // without marking failure, so Localize uses the server text.
                if (want == Localization.instance.GetSelectedLanguage()) { _failed = false; return null; }
                // MemberwiseClone is protected, so it is invoked through reflection; the result is
                // a shallow copy whose reference fields still point at the original's objects.
                var clone = (Localization)typeof(object).GetMethod("MemberwiseClone",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Localization.instance, null);
                // StringBuilder, Dictionary and LRUCache fields are replaced with new empty
                // instances so that the clone neither shares nor keeps the current language's
                // data.
                foreach (var f in typeof(Localization).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var ft = f.FieldType;
                    if (ft == typeof(StringBuilder)) f.SetValue(clone, new StringBuilder());
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(Dictionary<,>)) f.SetValue(clone, Activator.CreateInstance(ft));
                    else if (ft.IsGenericType && ft.Name.StartsWith("LRUCache", StringComparison.Ordinal)) f.SetValue(clone, Activator.CreateInstance(ft, new object[] { 100 }));
                }
                // When SetupLanguage rejects the name, the failure mark stays and server text is
                // used from then on.
                if (!clone.SetupLanguage(want))
                {
                    Plugin.Log.LogWarning("idioma dos nomes \"" + want + "\" não encontrado no jogo; usando o do servidor.");
                    return null;
                }
                _table = clone;
                _failed = false;
                Plugin.Log.LogInfo("nomes nos anúncios em " + want + ".");
                return _table;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("idioma dos nomes \"" + want + "\": " + e.Message + "; usando o do servidor.");
                return null;
            }
        }
    }
}
