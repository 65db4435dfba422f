/*
 * Keeps a character's encoded state in the player's custom data, refuses to save over a stored
 * value that failed to decode, and keeps one backup of older-format data.
 */
using Retheme.Core;

namespace Retheme.Plugin
{
    public sealed class StateStore
    {
        public const string Key = "retheme.state";
        public const string BackupKey = "retheme.state.bak";

        private readonly MageConfig _cfg;
        private string _legacyRaw;

        public StateStore(MageConfig cfg)
        {
            _cfg = cfg;
        }

        public bool Locked { get; private set; }
        public string LoadError { get; private set; }

        public CharacterState Load(Player player)
        {
            Locked = false;
            LoadError = null;
            _legacyRaw = null;

            if (!player.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw))
            {
                return CharacterState.CreateNew(_cfg);
            }

            try
            {
                var state = CharacterState.Decode(raw, _cfg);
                // Raw values with an rt1 or rt2 prefix are remembered so that Save can back them
                // up before they are replaced.
                if (raw.StartsWith("rt1|") || raw.StartsWith("rt2|"))
                {
                    _legacyRaw = raw;
                }

                return state;
            }
            catch (System.FormatException ex)
            {
                // The caller still gets a fresh state, but the lock makes Save refuse to write it
                // over the undecodable data.
                Locked = true;
                LoadError = ex.Message;
                return CharacterState.CreateNew(_cfg);
            }
        }

        public bool Save(Player player, CharacterState state)
        {
            if (Locked)
            {
                return false;
            }

            string encoded = state.Encode();
            // The backup is written only when the new encoding has an rt3 or rt4 prefix and no
            // backup exists yet, so a later save never replaces the first copy.
            if (_legacyRaw != null && (encoded.StartsWith("rt3|") || encoded.StartsWith("rt4|")) && !player.m_customData.ContainsKey(BackupKey))
            {
                player.m_customData[BackupKey] = _legacyRaw;
            }

            player.m_customData[Key] = encoded;
            return true;
        }
    }
}
